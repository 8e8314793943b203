using System.Text.Json;
using AlleNo.Agent.Infrastructure;
using AlleNo.Shared.Dtos;

namespace AlleNo.Agent.Companion;

/// <summary>
/// Der Dateikanal zwischen Dienst und Begleitprogramm im Ordner <c>companion/</c>. Der Dienst legt je
/// Anfrage <c>{id}.request.json</c> ab und wartet auf <c>{id}.answer.json</c> vom Begleitprogramm; danach
/// räumt er beide weg. Das Begleitprogramm legt nur Dateien an, denn unter ProgramData darf ein Benutzer
/// die Dateien des Dienstes lesen, aber nicht ändern. Das Banner der Fernwartung ist ein Zustand:
/// <c>banner.txt</c> mit dem Namen des Admins besteht, solange die Sitzung läuft.
/// Das net48-Begleitprogramm unter Mono übersetzt diese Datei mit: nur APIs, die .NET Framework kennt.
/// </summary>
public static class CompanionChannel
{
    private const string RequestSuffix = ".request.json";
    private const string AnswerSuffix = ".answer.json";
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);

    /// <summary>So lange hat das Begleitprogramm nach Ablauf der Einwilligungsfrist noch für seine Antwort.</summary>
    private static readonly TimeSpan ConsentGrace = TimeSpan.FromSeconds(10);

    public static void EnsureDirectory(AgentPaths paths) => Directory.CreateDirectory(paths.CompanionDir);

    /// <summary>Dienstseite: true, sobald das Begleitprogramm die Nachricht anzeigt; false, wenn keines sie in der Frist übernimmt.</summary>
    public static async Task<bool> ShowMessageAsync(AgentPaths paths, string? title, string? body, string? sender, TimeSpan timeout, CancellationToken ct)
        => await RequestAsync(paths, new CompanionRequest { Kind = CompanionRequestKind.Message, Title = title, Body = body, Sender = sender }, timeout, ct) != null;

    /// <summary>Dienstseite: die Antwort des Benutzers; ohne Antwort läuft kein Begleitprogramm, also ist niemand da (NoUser).</summary>
    public static async Task<RemoteConsentOutcome> AskConsentAsync(AgentPaths paths, string adminName, DateTime deadlineUtc, CancellationToken ct)
    {
        var request = new CompanionRequest { Kind = CompanionRequestKind.Consent, AdminName = adminName, DeadlineUtc = deadlineUtc };
        CompanionAnswer? answer = await RequestAsync(paths, request, deadlineUtc - DateTime.UtcNow + ConsentGrace, ct);
        return answer?.Outcome ?? RemoteConsentOutcome.NoUser;
    }

    /// <summary>Dienstseite: Banner zeigen (Name des Admins) oder entfernen (null).</summary>
    public static void SetBanner(AgentPaths paths, string? adminName)
    {
        EnsureDirectory(paths);
        File.Delete(BannerFile(paths));
        if (adminName != null)
        {
            AtomicFile.WriteAllText(BannerFile(paths), adminName);
        }
    }

    /// <summary>Begleitprogramm: die Anfragen, auf die noch keine Antwort liegt.</summary>
    public static List<CompanionRequest> ReadOpenRequests(AgentPaths paths)
    {
        var requests = new List<CompanionRequest>();
        if (!Directory.Exists(paths.CompanionDir))
        {
            return requests;
        }

        foreach (string file in Directory.GetFiles(paths.CompanionDir, "*" + RequestSuffix))
        {
            if (TryRead<CompanionRequest>(file) is { } request && !File.Exists(AnswerFile(paths, request.Id)))
            {
                requests.Add(request);
            }
        }

        return requests;
    }

    /// <summary>Begleitprogramm: Antwort auf eine Anfrage (Outcome nur bei der Einwilligung).</summary>
    public static void Answer(AgentPaths paths, CompanionRequest request, RemoteConsentOutcome? outcome)
        => AtomicFile.WriteAllText(AnswerFile(paths, request.Id), JsonSerializer.Serialize(new CompanionAnswer { Outcome = outcome }, JsonDefaults.Web));

    /// <summary>Begleitprogramm: der Admin der laufenden Fernwartung, sonst null.</summary>
    public static string? ReadBanner(AgentPaths paths)
    {
        try
        {
            return File.ReadAllText(BannerFile(paths));
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static async Task<CompanionAnswer?> RequestAsync(AgentPaths paths, CompanionRequest request, TimeSpan timeout, CancellationToken ct)
    {
        EnsureDirectory(paths);
        string requestFile = Path.Combine(paths.CompanionDir, request.Id.ToString("N") + RequestSuffix);
        string answerFile = AnswerFile(paths, request.Id);
        AtomicFile.WriteAllText(requestFile, JsonSerializer.Serialize(request, JsonDefaults.Web));
        try
        {
            DateTime deadline = DateTime.UtcNow + timeout;
            while (true)
            {
                if (TryRead<CompanionAnswer>(answerFile) is { } answer)
                {
                    return answer;
                }

                if (DateTime.UtcNow >= deadline)
                {
                    return null;
                }

                await Task.Delay(PollInterval, ct);
            }
        }
        finally
        {
            // Auch bei Zeitablauf: eine liegengebliebene Anfrage zeigte ein später gestartetes Begleitprogramm sonst noch an.
            File.Delete(requestFile);
            File.Delete(answerFile);
        }
    }

    private static T? TryRead<T>(string path) where T : class
    {
        try
        {
            return JsonSerializer.Deserialize<T>(File.ReadAllText(path), JsonDefaults.Web);
        }
        catch (IOException)
        {
            return null;
        }
    }

    private static string AnswerFile(AgentPaths paths, Guid id) => Path.Combine(paths.CompanionDir, id.ToString("N") + AnswerSuffix);

    private static string BannerFile(AgentPaths paths) => Path.Combine(paths.CompanionDir, "banner.txt");
}

public enum CompanionRequestKind
{
    Message,
    Consent,
}

/// <summary>Eine Anfrage des Dienstes: Nachricht (Title, Body, Sender) oder Einwilligung (AdminName, DeadlineUtc).</summary>
public sealed class CompanionRequest
{
    public Guid Id { get; init; } = Guid.NewGuid();
    public CompanionRequestKind Kind { get; init; }
    public string? Title { get; init; }
    public string? Body { get; init; }
    public string? Sender { get; init; }
    public string? AdminName { get; init; }
    public DateTime DeadlineUtc { get; init; }
}

public sealed class CompanionAnswer
{
    public RemoteConsentOutcome? Outcome { get; init; }
}
