namespace LodeRunner.Model {
/// <summary>
/// Keys of the application. AdminSecret is sent only by editor logins; no secret is kept in the
/// source.
/// </summary>
public static class AppKey
{
	public static string AdminSecret = string.Empty;
}}
