using AlleNo.Agent.Companion;

namespace AlleNo.Agent;

internal static class Program
{
    private static int Main() => TrayCompanion.Run();
}
