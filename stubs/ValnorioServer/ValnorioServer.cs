// Stand-in for the Valnorio web service: sign-in, account and upload for the one user given on
// the command line. A sign-in/billing stand-in: the account tier is always "Free". Uploaded files
// (and the OCR text sent with them) are kept in the data folder and served back under /files.
using Microsoft.Extensions.FileProviders;

/// <summary>
/// Sign-in compares the e-mail ignoring case and the password exactly, and returns the user with a
/// key hashed from both. /api/auth/me and /api/upload accept only that key in the X-API-Key header.
/// An upload is stored under a new 12-character share key plus the original extension. An optional
/// thumbnail and the OCR text are stored beside it.
/// </summary>
public static class ValnorioServer
{
    public static void Main(string[] args) => Build(args).Run();

    /// <summary>Options: --urls, --email, --password, --data (the upload folder).</summary>
    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        var app = builder.Build();
        var email = app.Configuration["email"] ?? "user@example.com";
        var password = app.Configuration["password"] ?? "secret";
        var data = Path.GetFullPath(app.Configuration["data"] ?? Path.Combine(Path.GetTempPath(), "valnorio-server"));
        Directory.CreateDirectory(data);
        // The key is derived from the user, so it stays valid across restarts of the stand-in.
        var apiKey = Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(email + ":" + password)))[..32].ToLowerInvariant();
        var user = new { id = 1, username = email.Split('@')[0], email, api_key = apiKey, account_tier = "Free" };
        IResult Refuse(int status, string message) => Results.Json(new { success = false, message }, statusCode: status);
        bool Authorized(HttpRequest request) => request.Headers["X-API-Key"] == apiKey;

        app.MapPost("/api/auth/login", (LoginRequest body) =>
            string.Equals(body.Email, email, StringComparison.OrdinalIgnoreCase) && body.Password == password
                ? Results.Json(new { success = true, message = "Signed in", data = new { user, session_token = Guid.NewGuid().ToString("N") } })
                : Refuse(401, "Invalid e-mail or password"));

        app.MapGet("/api/auth/me", (HttpRequest request) =>
            Authorized(request) ? Results.Json(new { success = true, data = new { user } }) : Refuse(401, "Invalid API key"));

        app.MapPost("/api/upload", async (HttpRequest request) =>
        {
            if (!Authorized(request))
                return Refuse(401, "Invalid API key");
            if (!request.HasFormContentType)
                return Refuse(400, "Expected multipart/form-data");
            var form = await request.ReadFormAsync();
            var file = form.Files["file"];
            if (file == null || file.Length == 0)
                return Refuse(400, "No file");
            var shareKey = Guid.NewGuid().ToString("N")[..12];
            var name = shareKey + Path.GetExtension(file.FileName);
            await using (var target = File.Create(Path.Combine(data, name)))
                await file.CopyToAsync(target);
            var baseUrl = $"{request.Scheme}://{request.Host}/files/";
            var thumbnailUrl = string.Empty;
            if (form.Files["thumbnail"] is { Length: > 0 } thumbnail)
            {
                var thumbName = shareKey + "_thumb" + Path.GetExtension(thumbnail.FileName);
                await using var target = File.Create(Path.Combine(data, thumbName));
                await thumbnail.CopyToAsync(target);
                thumbnailUrl = baseUrl + thumbName;
            }
            if (!string.IsNullOrEmpty(form["ocr_text"]))
                await File.WriteAllTextAsync(Path.Combine(data, name + ".ocr.txt"), form["ocr_text"].ToString());
            return Results.Json(new { success = true, message = "Uploaded", url = baseUrl + name, file_url = baseUrl + name, thumbnail_url = thumbnailUrl, share_key = shareKey });
        }).DisableAntiforgery();

        app.UseStaticFiles(new StaticFileOptions
        {
            FileProvider = new PhysicalFileProvider(data),
            RequestPath = "/files",
            ServeUnknownFileTypes = true
        });
        return app;
    }

    public sealed record LoginRequest(string? Email, string? Password);
}
