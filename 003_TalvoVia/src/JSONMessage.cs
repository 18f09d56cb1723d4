using System.Text.Json;
using System.Text.Json.Serialization;
namespace TalvoVia;

/// <summary>
/// Wraps a value together with its runtime type name and the JSON form of both,
/// produced once on construction.
/// </summary>
public class JSONMessage<T>
{
    private readonly T data;
    private readonly string json;
    private readonly string typeName;

    /// <summary>Creates a message using the default System.Text.Json behavior.</summary>
    public JSONMessage(T data)
    {
        // Both fields must be set before the serialize call, which reads Data and TypeName through
        // their properties.
        this.data = data;
        // A null value falls back to the declared type argument's name.
        typeName = data?.GetType().Name ?? typeof(T).Name;
        // Serialize this message (Data and TypeName) once and cache the text.
        json = JsonSerializer.Serialize(this);
    }

    /// <summary>Same as <see cref="JSON"/>.</summary>
    public override string ToString() => json;

    /// <summary>The object carried by this message.</summary>
    public T Data => data;

    /// <summary>JSON description of the object.</summary>
    [JsonIgnore]
    public string JSON => json;

    /// <summary>Runtime type name of <see cref="Data"/> when one was captured.</summary>
    public string TypeName => typeName;
}
