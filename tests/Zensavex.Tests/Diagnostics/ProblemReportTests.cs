using System.IO.Compression;
using System.Net;
using System.Text;
using Zensavex.Application.Services.Diagnostics;
using Zensavex.Application.Services.Diagnostics.Scrubbing;
using Zensavex.Domain;

namespace Zensavex.Tests.Diagnostics;

/// <summary>The problem report as <see cref="ProblemReporting.Create"/> assembles it, over a temp data folder.</summary>
public sealed class ProblemReportTests : IDisposable
{
    private const string Token = "ghp_0123456789abcdefghijABCDEFGHIJ012345";
    private const string UserName = "marisol";

    private readonly string _root = Directory.CreateTempSubdirectory("zensavex-report-").FullName;
    private readonly string _home;

    public ProblemReportTests() => _home = Path.Combine(_root, "home", UserName);

    public void Dispose() => Directory.Delete(_root, recursive: true);

    private static readonly AppFacts Facts = new("1.4.2", "0123abc", "linux-x64", false, null, "/opt/zensavex", "12.1.6");

    private IProblemReportService Service(HttpMessageHandler? handler = null) =>
        ProblemReporting.Create(_root, Facts, _ => Task.FromResult(ScrubContext.FromEnvironment(new ScrubEnvironment
        {
            UserName = UserName,
            HomeDirectory = _home,
            DataRoot = _root,
        })), handler);

    private void RecordCrash()
    {
        Exception crash;
        try
        {
            throw new InvalidOperationException(
                $"Could not read {_home}/projects/orchard/notes.md with token {Token}");
        }
        catch (InvalidOperationException ex)
        {
            crash = ex;
        }

        Assert.True(CrashRecorder.TryWrite(DataRootLayout.Crashes(_root),
            CrashRecord.From(crash, CrashRecord.SourceAppDomain, true, DateTimeOffset.UtcNow, "1.4.2", "release")));
    }

    [Fact]
    public async Task Bundle_from_the_data_folder_carries_neither_the_token_nor_the_user_name()
    {
        RecordCrash();
        var service = Service();

        var staged = await service.StageAsync(new ReportRequest(ReportTrigger.UserMenu));
        var bundle = await service.BuildBundleAsync(staged, $"It broke in {_home}/projects, my token is {Token}", ["crash"]);

        Assert.Contains("crash", bundle.IncludedItemIds);
        Assert.Empty(bundle.ExcludedByCanary);
        using var zip = ZipFile.OpenRead(bundle.ZipPath);
        Assert.Contains(zip.Entries, e => e.FullName == "report.json");
        Assert.Contains(zip.Entries, e => e.FullName == "crash.txt");
        foreach (var entry in zip.Entries)
        {
            using var reader = new StreamReader(entry.Open(), Encoding.UTF8);
            var text = await reader.ReadToEndAsync();
            Assert.DoesNotContain(Token, text);
            Assert.DoesNotContain(UserName, text, StringComparison.OrdinalIgnoreCase);
        }

        using var crashText = new StreamReader(zip.GetEntry("crash.txt")!.Open());
        var crash = await crashText.ReadToEndAsync();
        Assert.Contains("‹secret›", crash);
        Assert.Contains("System.InvalidOperationException", crash);
    }

    [Fact]
    public async Task A_build_after_the_staging_folder_is_gone_is_refused_as_expired()
    {
        var service = Service();
        var staged = await service.StageAsync(new ReportRequest(ReportTrigger.UserMenu));
        Directory.Delete(staged.Folder, recursive: true);

        await Assert.ThrowsAsync<StagedReportExpiredException>(() => service.BuildBundleAsync(staged, "", []));
    }

    [Fact]
    public async Task Intake_closed_answer_blocks_the_next_send_and_nothing_is_journalled()
    {
        var handler = new Answer(HttpStatusCode.ServiceUnavailable, """{"error":"closed","reason":"intake-disabled"}""");
        var service = Service(handler);
        var staged = await service.StageAsync(new ReportRequest(ReportTrigger.UserMenu));
        var bundle = await service.BuildBundleAsync(staged, "", []);

        var result = await service.SendAsync(bundle);

        Assert.Equal(ReportSendOutcome.IntakeDisabled, result.Outcome);
        Assert.True(service.IsSendingDisabled);
        Assert.Equal(1, handler.Calls);
        Assert.False(File.Exists(DataRootLayout.SentJournal(_root)));
        Assert.Equal(ReportSendOutcome.SendingDisabled, (await service.SendAsync(bundle)).Outcome);
    }

    [Fact]
    public async Task Accepted_send_posts_the_zip_and_a_resend_is_a_duplicate_without_a_second_upload()
    {
        var handler = new Answer(HttpStatusCode.OK, """{"id":"r1","reference":"ZR-REF-1","status":"stored"}""");
        var service = Service(handler);
        var staged = await service.StageAsync(new ReportRequest(ReportTrigger.UserMenu));
        var bundle = await service.BuildBundleAsync(staged, "", []);

        var first = await service.SendAsync(bundle);
        var second = await service.SendAsync(bundle);

        Assert.Equal(ReportSendOutcome.Accepted, first.Outcome);
        Assert.Equal("ZR-REF-1", first.Reference);
        Assert.Equal(ReportSendOutcome.Duplicate, second.Outcome);
        Assert.Equal(1, handler.Calls);
        Assert.Equal("application/zip", handler.ContentType);
        Assert.Equal(bundle.Bytes, handler.Length);
    }

    [Fact]
    public async Task Report_is_uploaded_to_the_intake_the_endpoint_variable_names()
    {
        RecordCrash();
        await using var intake = await Zensavex.Stubs.ZensavexServer.StandInServer.StartAsync();
        IProblemReportService service;
        Environment.SetEnvironmentVariable(Zensavex.Integrations.Diagnostics.HttpProblemReportTransport.EndpointVariable, intake.Origin + "/problem-reports");
        try
        {
            service = Service();
        }
        finally
        {
            Environment.SetEnvironmentVariable(Zensavex.Integrations.Diagnostics.HttpProblemReportTransport.EndpointVariable, null);
        }

        var staged = await service.StageAsync(new ReportRequest(ReportTrigger.UserMenu));
        var bundle = await service.BuildBundleAsync(staged, "", ["crash"]);
        var result = await service.SendAsync(bundle);

        Assert.Equal(ReportSendOutcome.Accepted, result.Outcome);
        Assert.Equal(await File.ReadAllBytesAsync(bundle.ZipPath), intake.Reports[bundle.ReportId]);
    }

    private sealed class Answer(HttpStatusCode status, string body) : HttpMessageHandler
    {
        public int Calls { get; private set; }
        public string? ContentType { get; private set; }
        public long Length { get; private set; }

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            Calls++;
            ContentType = request.Content?.Headers.ContentType?.MediaType;
            Length = (await request.Content!.ReadAsByteArrayAsync(cancellationToken)).Length;
            return new HttpResponseMessage(status) { Content = new StringContent(body, Encoding.UTF8, "application/json") };
        }
    }
}
