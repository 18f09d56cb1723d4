using RelationshipEngine.Social;

namespace RelationshipEngine.Core
{
    /// <summary>
    /// Represents a specification used to initialize a relationship between two entities.
    /// </summary>  
    public readonly record struct RelationshipDefinition(
        ulong SourceId,
        ulong TargetId,
        RelationshipStateType InitialState
    );
}
