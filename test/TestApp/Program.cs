// Answers GET /health-status with "ok" on the URLs it is started with (--urls=...), and writes one line
// per start into Logs/ under its content root, dated in the file name as real hosts' rolling logs are.
var app = WebApplication.Create(args);
var logs = Directory.CreateDirectory(Path.Combine(app.Environment.ContentRootPath, "Logs"));
app.Lifetime.ApplicationStarted.Register(() => File.AppendAllText(
    Path.Combine(logs.FullName, $"logs-{DateTime.Now:yyyyMMdd}.txt"),
    $"{DateTime.Now:O} started on {string.Join(", ", app.Urls)}{Environment.NewLine}"));
app.MapGet("/health-status", () => "ok");
app.Run();
