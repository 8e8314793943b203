namespace AlleNo.Shared;

/// <summary>
/// Authorization scheme of the agent API: <c>Authorization: AlleNoAgent &lt;api token&gt;</c>.
/// </summary>
public static class AgentAuthScheme
{
    public const string Scheme = "AlleNoAgent";
}
