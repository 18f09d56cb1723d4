/*
 * Parses host:port text by prefixing a tcp scheme and letting Uri validate it, rejecting
 * whitespace, paths, user info, queries and fragments.
 */
namespace TheChallenger.Net;

/// <summary>A validated server endpoint.</summary>
public readonly record struct ServerEndpoint(string Host,int Port)
{
 public static bool TryParse(string? text,out ServerEndpoint endpoint)
 {
  endpoint=default;
  if(string.IsNullOrWhiteSpace(text)||text.Any(char.IsWhiteSpace)) return false;
  if(!Uri.TryCreate($"tcp://{text}",UriKind.Absolute,out var uri)) return false;
  if(uri.Port is < 1 or > 65535) return false;
  if(uri.AbsolutePath!="/"||uri.UserInfo.Length>0||uri.Query.Length>0||uri.Fragment.Length>0)return false;
  // Uri keeps IPv6 brackets, so "[::1]:80" becomes Host "::1", Port 80.
  endpoint=new(uri.Host.Trim('[',']'),uri.Port);
  return true;
 }
}
