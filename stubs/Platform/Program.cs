// Stand-in for the BranoNor platform's API, serving the five calls IntegrarCommand makes.
// Offices and companies come from appsettings.json; uploads go to Azurite. The entries it
// receives, and the errors reported to it, are kept under ReceivedFolder:
// <companyId>/<guid>.json and errors.jsonl.
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Text.Json;
using System.Text.Json.Nodes;
using Azure.Storage.Blobs;
using Azure.Storage.Sas;

var builder = WebApplication.CreateBuilder(args);
var app = builder.Build();
var offices = JsonSerializer.Deserialize<Data>(File.ReadAllText(Path.Combine(app.Environment.ContentRootPath, "appsettings.json"))).Offices;
var container = new BlobContainerClient(app.Configuration["BlobConnectionString"], "connector");
var received = Path.Combine(app.Environment.ContentRootPath, app.Configuration["ReceivedFolder"]);
var tickets = new ConcurrentDictionary<string, Office>();
Directory.CreateDirectory(received);

Office Caller(HttpRequest request)
{
    var header = request.Headers.Authorization.ToString();
    return header.StartsWith("Bearer ") && tickets.TryGetValue(header[7..], out var office) ? office : null;
}

IResult Fail(int code, string message, int status) =>
    Results.Json(new { success = false, result = (object)null, error = new { code, message } }, statusCode: status);

app.MapPost("/api/services/app/questor/GetTokenFromQuestor", (TokenInput input) =>
{
    var office = offices.FirstOrDefault(a => a.Token == input.Token && a.Cnpj == input.CNPJMaster);
    if (office == null)
        return Fail(1001, "Token ou CNPJ do escritório inválido.", 401);
    var ticket = Guid.NewGuid().ToString("N");
    tickets[ticket] = office;
    return Results.Json(new { success = true, result = ticket });
});

app.MapPost("/api/services/app/company/GetAllCompaniesListIntegrator", (HttpRequest request) =>
{
    var office = Caller(request);
    return office == null ? Results.Unauthorized() : Results.Json(new { success = true, result = office.Companies });
});

app.MapPost("/api/services/app/connector/GenerateAzureBlobKey", async (HttpRequest request, BlobKeyInput input) =>
{
    if (Caller(request) == null)
        return Results.Unauthorized();
    await container.CreateIfNotExistsAsync();
    var uri = container.GetBlobClient(input.Id).GenerateSasUri(BlobSasPermissions.Create | BlobSasPermissions.Write, DateTimeOffset.UtcNow.AddHours(1));
    return Results.Json(new { success = true, result = uri.ToString() });
});

app.MapPost("/api/services/app/connector/IntegrationInsertAzureCompressed", async (HttpRequest request, InsertInput input) =>
{
    var office = Caller(request);
    if (office == null)
        return Results.Unauthorized();
    if (!office.Companies.Any(a => a.Id == input.CompanyId))
        return Fail(1002, $"Empresa {input.CompanyId} não pertence ao escritório.", 400);
    // An inactive company's call is answered, but nothing is integrated.
    if (office.Companies.Any(a => a.Id == input.CompanyId && !a.Active))
        return Results.Json(new { success = true, result = false });
    var blob = container.GetBlobClient($"integration/{input.Guid}");
    if (!(await blob.ExistsAsync()).Value)
        return Fail(1003, $"Arquivo integration/{input.Guid} não encontrado.", 404);

    using var gzip = new GZipStream(await blob.OpenReadAsync(), CompressionMode.Decompress);
    var entries = JsonNode.Parse(gzip).AsArray();
    var folder = Path.Combine(received, input.CompanyId.ToString());
    Directory.CreateDirectory(folder);
    await File.WriteAllTextAsync(Path.Combine(folder, $"{input.Guid}.json"), entries.ToJsonString());
    return Results.Json(new { success = true, result = true });
});

app.MapPost("/api/services/app/connector/ReportLogIntegration", async (HttpRequest request, JsonElement input) =>
{
    if (Caller(request) == null)
        return Results.Unauthorized();
    var exception = input.GetProperty("exception");
    var line = JsonSerializer.Serialize(new
    {
        method = input.GetProperty("systemErrorMethodName").GetString(),
        cnpj = input.GetProperty("cnpj").GetString(),
        message = exception.ValueKind == JsonValueKind.Object && exception.TryGetProperty("Message", out var message) ? message.GetString() : exception.ToString()
    });
    await File.AppendAllTextAsync(Path.Combine(received, "errors.jsonl"), line + "\n");
    return Results.Json(new { success = true, result = true });
});

app.Run();

record Data(List<Office> Offices);
record Office(string Token, string Cnpj, List<Company> Companies);
record Company(long Id, string CNPJ, string Name, AccountPlan AccountingAccountPlan, bool Active = true);
record AccountPlan(int NumberOfDigitsAnalyticalAccount);
record TokenInput(string Token, string CNPJMaster, string Cnpj);
record BlobKeyInput(string Id);
record InsertInput(string Guid, long CompanyId, string FileType);
