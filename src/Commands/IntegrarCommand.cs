/*
 * Runs a command-line ledger integration: it logs in to the BranoNor API with a token and CNPJs,
 * finds the matching company, pulls ledger entries through the connector for the chosen accounting
 * system, reshapes account codes according to the options, and ships the entries as a
 * gzip-compressed JSON file. Login stores a bearer ticket and a company record in fields, and
 * every later API call relies on them, so Login must run first. The file is uploaded to an Azure
 * blob whose address the API issues, and a second call asks the API to ingest that blob by its
 * GUID. Failures after login are reported to the API and rethrown, and the temporary files are
 * deleted whatever the outcome.
 */
using Azure.Storage.Blobs;
using Flurl;
using Flurl.Http;
using BranoNor.Core.Shared.Util;
using BranoNor.IntegrationAgent.Console.Dto;
using Newtonsoft.Json;
using Spectre.Console;
using Spectre.Console.Cli;
using System.ComponentModel;
using System.IO.Compression;
using System.Net;
using StringExtensions = BranoNor.Core.Shared.Util.StringExtensions;

namespace BranoNor.IntegrationAgent.Console.Commands
{
    public class IntegrarCommand : AsyncCommand<IntegrarCommandSettings>
    {
        /// <summary>
        /// Every endpoint below is built by appending a path to this base, so pointing the
        /// environment variable elsewhere redirects all calls, including error reports.
        /// </summary>
        private readonly string _baseUrl = Environment.GetEnvironmentVariable("BRANONOR_API_URL") ?? "https://api.integration-portal.example";
        /// <summary>
        /// Set by Login and sent as the OAuth bearer token on every later call. It stays null until
        /// Login has received a token.
        /// </summary>
        private string _ticket;
        /// <summary>
        /// The company from the API list whose cleaned CNPJ matches the argument. Its account plan
        /// drives the padding steps, and its Id and CNPJ go into the upload and error calls.
        /// </summary>
        private CompanyDto _company;

        /// <summary>
        /// Reports a failure to the API without letting the report itself fail. It blocks on the
        /// POST with .Result and swallows any exception, so a dead connection or a missing ticket
        /// never hides the original error that the caller rethrows.
        /// </summary>
        private void SendErrorLog(Exception ex, string companyCNPJ, string methodName)
        {
            try
            {
                // AllowAnyHttpStatus lets error statuses through as a response, and the parsed
                // result is then ignored.
                var result = (_baseUrl + "/api/services/app/connector/ReportLogIntegration")
                       .WithOAuthBearerToken(_ticket)
                       .AllowAnyHttpStatus()
                       .WithTimeout(1000)
                       .PostJsonAsync(new { systemErrorMethodName = methodName, exception = ex, cnpj = companyCNPJ })
                       .ReceiveJson<AjaxResponse<bool?>>().Result;
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Authenticates in two steps. It exchanges the settings' token and CNPJs for a ticket,
        /// then lists the companies visible to that ticket and keeps the one whose CNPJ matches.
        /// Any failure ends in an exception with a user-facing message rather than a return value.
        /// </summary>
        private async Task Login(IntegrarCommandSettings settings)
        {
            // Sets the process-wide protocol before the first HTTPS request is made.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
            AjaxResponse<string> token = null;
            try
            {
                // Because of AllowAnyHttpStatus, a rejected login comes back as an AjaxResponse
                // with Success false, not as an exception. It is then reported with its error code
                // and message just below.
                token = await _baseUrl
                    .AppendPathSegment("api/services/app/questor/GetTokenFromQuestor")
                    .AllowAnyHttpStatus()
                    .PostJsonAsync(new { Token = settings.Token, CNPJMaster = settings.CNPJMaster, Cnpj = settings.Cnpj })
                    .ReceiveJson<AjaxResponse<string>>();
            }
            catch (Exception)
            {
                // Any exception here, including one from transport or deserialization, is replaced
                // by the connectivity message and its original detail is dropped.
                throw new Exception("Ocorreu um erro ao fazer login, verifique se seu dispositivo está conectado à Internet");
            }
            if (token.Success == false)
                throw new Exception($"Erro ao Autenticar: {token.Error.Code} - {token.Error.Message}");
            if (token == null)
                return;
            _ticket = token.Result;
            AjaxResponse<List<CompanyDto>> companyList = null;
            try
            {
                // Without AllowAnyHttpStatus, a 401 throws FlurlHttpException and is mapped to the
                // first-access message; any other failure is rethrown as it is.
                companyList = await (_baseUrl + "/api/services/app/company/GetAllCompaniesListIntegrator")
                        .WithOAuthBearerToken(_ticket)
                        .PostJsonAsync(new { })
                        .ReceiveJson<AjaxResponse<List<CompanyDto>>>();
            }
            catch (FlurlHttpException ex)
            {
                if (ex.StatusCode == 401)
                {
                    throw new Exception("Não foi possível realizar o login. \nSe estiver acessando sua conta pela primeira vez, faça o login no portal da BranoNor.");
                }
                throw;
            }
            // Both sides go through the same CleanCNPJ before comparison. If several companies
            // match, the first one in the API's order wins.
            _company = companyList.Result.FirstOrDefault(a => StringExtensions.CleanCNPJ(a.CNPJ) == StringExtensions.CleanCNPJ(settings.Cnpj));
            if (_company == null)
                throw new Exception($"Empresa com o CNPJ {settings.Cnpj} não encontrada no BranoNor");
        }

        /// <summary>
        /// Resolves a connector, logs in, fetches and transforms the ledger, compresses it, uploads
        /// it and notifies the API, while updating a progress bar. It returns 0 or 1, and most
        /// failures surface as exceptions instead.
        /// </summary>
        public override async Task<int> ExecuteAsync(CommandContext context, IntegrarCommandSettings settings)
        {
            Connectors.Base.IConnector connector = null;
            // Fortes has no case, so choosing it lands in the default branch and throws before any
            // login.
            switch (settings.Vendor)
            {
                case ESystemVendor.Teste:
                    connector = new Connectors.TestConnector();
                    break;
                case ESystemVendor.Questor:
                    connector = new Connectors.QuestorConnector();
                    break;
                case ESystemVendor.Nasajon:
                    connector = new Connectors.NasajonConnector();
                    break;
                case ESystemVendor.QuestorPostgree:
                    connector = new Connectors.QuestorPostgreeConnector();
                    break;
                default:
                    throw new Exception("Sistema para integração escolhido é inválido.");
            }

            var resultStatus = true;
            string filePath = "";
            string compressedFilePath = "";
            // Only a reversed range is rejected. From equal to To is allowed, and the range is
            // widened to whole months further down.
            if (settings.From > settings.To)
                throw new Exception("Data de ínicio da integração deve ser maior que a data de fim.");

            await AnsiConsole.Progress().StartAsync(async ctx =>
            {
                ProgressTask task = ctx.AddTask("Iniciando integração da empresa", true, 100);
                // Login runs inside the progress display but outside the try below. Its failures
                // are therefore neither reported through SendErrorLog nor followed by temp-file
                // cleanup, and none are needed because no file exists yet.
                await Login(settings);

                task.Increment(10);

                try
                {
                    List<LedgerDto> data = new List<LedgerDto>();

                    if (_company.AccountingAccountPlan == null)
                        throw new Exception("Empresa não tem plano de contas configurado, altere o cadastro da empresa.");

                    // Widens the range to whole months. A From on the 15th becomes the 1st of that
                    // month, and a To in February of a leap year becomes the 29th. The result
                    // carries a midnight time of day.
                    var from = new DateTime(settings.From.Year, settings.From.Month, 1);
                    var to = new DateTime(settings.To.Year, settings.To.Month, DateTime.DaysInMonth(settings.To.Year, settings.To.Month));
                    try
                    {
                        // Cost centers are only queried for the two Questor connectors. For other
                        // vendors the flag is still passed to the connector but the ledger is
                        // fetched in one call.
                        if (settings.UseCostCenter == true && (settings.Vendor == ESystemVendor.Questor || settings.Vendor == ESystemVendor.QuestorPostgree))
                        {
                            // Each cost center id returned triggers its own ledger request, and
                            // the results are concatenated in the order the ids come back.
                            var costCenters = connector.GetCostCenters(settings.Cnpj, settings.ConnectionString);
                            foreach (var costCenterId in costCenters)
                            {
                                var result = await connector.GetLedgerFromCompany(new GetLedgerDto()
                                {
                                    Cnpj = settings.Cnpj,
                                    ConnectionString = settings.ConnectionString,
                                    ConsiderClosingEntries = settings.ConsiderClosingEntries,
                                    FilterBySubsidiary = settings.FilterBySubsidiary,
                                    From = from,
                                    CostCenterId = costCenterId,
                                    To = to,
                                    UseCostCenter = settings.UseCostCenter,
                                    Worker = task,
                                    CodeCompany = settings.CodeCompany,
                                    CodeSubsidiary = settings.CodeSubsidiary
                                });
                                data.AddRange(result);
                            }
                        }
                        else
                        {
                            // The single-call path leaves CostCenterId unset, and this call
                            // replaces the empty list outright.
                            data = await connector.GetLedgerFromCompany(new GetLedgerDto()
                            {
                                Cnpj = settings.Cnpj,
                                ConnectionString = settings.ConnectionString,
                                ConsiderClosingEntries = settings.ConsiderClosingEntries,
                                FilterBySubsidiary = settings.FilterBySubsidiary,
                                From = from,
                                To = to,
                                UseCostCenter = settings.UseCostCenter,
                                Worker = task,
                                CodeCompany = settings.CodeCompany,
                                CodeSubsidiary = settings.CodeSubsidiary
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // The fallback to the Postgres connector is matched on message text and
                        // only for Questor, so a change in the driver's wording stops it from
                        // triggering. It repeats the calls above, one per cost center when asked.
                        if (ex.Message.Contains("Error writing data to the connection") && settings.Vendor == ESystemVendor.Questor)
                        {
                            // The fallback connector replaces the original for the rest of the
                            // run.
                            connector = new Connectors.QuestorPostgreeConnector();
                            // Without cost centers, a one-element list holding null makes the loop
                            // below run exactly once with no cost center id.
                            var costCenters = settings.UseCostCenter == true ? connector.GetCostCenters(settings.Cnpj, settings.ConnectionString) : new List<string> { null };
                            data = new List<LedgerDto>();
                            foreach (var costCenterId in costCenters)
                                data.AddRange(await connector.GetLedgerFromCompany(new GetLedgerDto()
                                {
                                    Cnpj = settings.Cnpj,
                                    ConnectionString = settings.ConnectionString,
                                    ConsiderClosingEntries = settings.ConsiderClosingEntries,
                                    FilterBySubsidiary = settings.FilterBySubsidiary,
                                    From = from,
                                    To = to,
                                    CostCenterId = costCenterId,
                                    UseCostCenter = settings.UseCostCenter,
                                    Worker = task,
                                    CodeCompany = settings.CodeCompany,
                                    CodeSubsidiary = settings.CodeSubsidiary
                                }));
                        }
                        else
                            throw;
                    }

                    // An empty result counts as a failure. It is thrown inside the try, so it is
                    // also sent to SendErrorLog.
                    if (data == null || !data.Any())
                        throw new Exception("Sem movimento no período selecionado.");

                    // Swaps the identifier from classification to code. The old Account is kept as
                    // a prefix of the description, and the code is left-padded with zeros to the
                    // plan's analytical digit count. With Account "1.1.01", description "Caixa",
                    // AccountNumber "123" and 6 digits, the result is description "1.1.01 - Caixa"
                    // and Account "000123". PadLeft never shortens a longer value.
                    if (settings.UseCodeAsIdentifier == true)
                    {
                        foreach (var item in data)
                        {
                            item.AccountDescription = item.Account + " - " + item.AccountDescription;
                            item.Account = item.AccountNumber;
                            item.Account = item.Account.PadLeft(_company.AccountingAccountPlan.NumberOfDigitsAnalyticalAccount, '0');
                        }
                    }

                    // This runs after the code swap and before equalizing, so the digits counted
                    // when equalizing exclude the dots. "1.1.01" becomes "1101".
                    if (settings.RemoveDots == true)
                    {
                        foreach (var item in data)
                        {
                            item.Account = item.Account.Replace(".", "");
                        }
                    }

                    // Pads each account to the plan's analytical digit count, either on the right
                    // or on the left. With 8 digits, "11101" becomes "11101000" on the right or
                    // "00011101" on the left. Accounts already that long are left as they are.
                    if (settings.EqualizeAccounts == true)
                    {
                        if (settings.RightZeroes == true)
                        {
                            foreach (var line in data)
                            {
                                line.Account = line.Account.PadRight(_company.AccountingAccountPlan.NumberOfDigitsAnalyticalAccount, '0');
                            }
                        }
                        else
                        {
                            foreach (var line in data)
                            {
                                line.Account = line.Account.PadLeft(_company.AccountingAccountPlan.NumberOfDigitsAnalyticalAccount, '0');
                            }
                        }
                    }

                    // The connector received this task as Worker, and the bar is set to a fixed 70
                    // here whatever it reached during the fetch.
                    task.Value = 70;

                    string tempDirectory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "BranoNor", "Temp");
                    
                    if (!Directory.Exists(tempDirectory))
                    {
                        Directory.CreateDirectory(tempDirectory);
                    }

                    // Both file names are random GUIDs in a per-user folder, so concurrent runs do
                    // not collide. The finally block deletes both.
                    filePath = Path.Combine(tempDirectory, Guid.NewGuid().ToString());
                    //Atribui o segundo caminho para o arquivo (Compactado)
                    compressedFilePath = Path.Combine(tempDirectory, Guid.NewGuid().ToString());

                    // The writer is disposed before the file is reopened for reading, which
                    // flushes all the JSON to disk before compression starts.
                    using (StreamWriter streamWriter = File.CreateText(filePath))
                    {
                        JsonSerializer serializer = new JsonSerializer();
                        serializer.Serialize(streamWriter, data);
                    }
                    //Fecha o stream de escrita
                    //Chama o Gzip
                    using (StreamReader originalFileStream = File.OpenText(filePath))
                    {
                        using (FileStream compressedFileStream = File.Create(compressedFilePath))
                        {
                            using (var compressionStream = new GZipStream(compressedFileStream,
                                  CompressionMode.Compress))
                            {
                                // Copies the raw bytes of the JSON file into the gzip stream.
                                // Disposing the GZipStream first writes the gzip trailer before
                                // the file stream closes.
                                originalFileStream.BaseStream.CopyTo(compressionStream);
                            }
                        }
                    }
                    task.Value = 75;

                    // The same GUID names the blob path here and identifies the upload in the
                    // ingest call below, which ties the two requests together.
                    Guid integrationFileGuid = Guid.NewGuid();
                    var azureKey = _baseUrl + "/api/services/app/connector/GenerateAzureBlobKey";

                    var azureResponse = await azureKey.WithOAuthBearerToken(_ticket)
                    .AllowAnyHttpStatus()
                    .WithTimeout(1000)
                    .PostJsonAsync(new { Id = $"integration/{integrationFileGuid}" })
                    .ReceiveJson<AjaxResponse<string>>();
                    if (!azureResponse.Success)
                        throw new Exception($"Erro ao enviar dados para BranoNor {_company.CNPJ} - {_company.Name}:" + azureResponse.Error.Message);

                    // The constructor takes only the URI the API returned, with no credential, so
                    // that string must be a full blob address whose own query grants write access.
                    BlobClient blobClient = new BlobClient(
                        new Uri(azureResponse.Result));
                    var timeOut = TimeSpan.FromMinutes(15);
                    using (CancellationTokenSource cts = new CancellationTokenSource())
                    {
                        // The upload is cancelled if it runs longer than 15 minutes. overwrite:
                        // true replaces any blob already at that address.
                        cts.CancelAfter(timeOut);

                        await blobClient.UploadAsync(compressedFilePath, overwrite: true, cts.Token);

                    }
                    task.Value = 80;

                    // Asks the API to ingest the compressed blob for this company. The request
                    // carries the GUID rather than the file.
                    var response = await (_baseUrl + "/api/services/app/connector/IntegrationInsertAzureCompressed")
                                        .WithOAuthBearerToken(_ticket)
                                        .AllowAnyHttpStatus()
                                        .WithTimeout(1000)
                                        .PostJsonAsync(new { guid = integrationFileGuid.ToString(), companyId = _company.Id, fileType = "new" })
                                        .ReceiveJson<AjaxResponse<bool?>>();
                    // Success with a null or false Result leaves resultStatus false without
                    // throwing. A Success of false throws on the next line.
                    resultStatus = response.Result == true && response.Success;

                    if (!response.Success)
                        throw new Exception($"Erro ao enviar dados para BranoNor {_company.CNPJ} - {_company.Name}:" + response.Error.Message);

                    task.Value = 100;

                    //Zera e inicia o coletor de lixo
                    data = null;
                    // Clearing data first lets the collector reclaim the ledger list while the
                    // command is still running.
                    GC.Collect();
                }
                catch (Exception ex)
                {
                    // Login ran before this try and throws when no company matched, so _company is
                    // set whenever this line runs.
                    SendErrorLog(ex, _company.CNPJ, "GetLedger");
                    throw;
                }
                finally
                {
                    // filePath and compressedFilePath start as empty strings, and File.Exists
                    // returns false for those. Cleanup is therefore harmless when the failure
                    // happened before the names were assigned.
                    if (File.Exists(filePath))
                        File.Delete(filePath);
                    if (File.Exists(compressedFilePath))
                        File.Delete(compressedFilePath);
                }
            });
            // Failures propagate as exceptions; a notify call that reports Success without a true
            // Result ends with exit code 1, so 0 means the whole pipeline finished.
            return resultStatus ? 0 : 1;
        }
    }

    /// <summary>
    /// Positional arguments 0 to 6 are required and are bound in index order. The options are
    /// optional, and every boolean one defaults to false.
    /// </summary>
    public class IntegrarCommandSettings : CommandSettings
    {
        [Description("CNPJ da empresa à ser integrada")]
        [CommandArgument(0, "<cnpj>")]
        public string Cnpj { get; set; }

        [Description("ConnectionString à ser usada")]
        [CommandArgument(1, "<connectionString>")]
        public string ConnectionString { get; set; }

        [Description("Data inicial para ser usada na integração")]
        [CommandArgument(2, "<dateFrom>")]
        public DateTime From { get; set; }

        [Description("Data final para ser usada na integração")]
        [CommandArgument(3, "<dateTo>")]
        public DateTime To { get; set; }

        [Description("Sistema de integração; 0 - Teste de Integração; 1 - Questor; 2 - Fortes; 3 - Nasajon; 4 - Questor Postgres ")]
        [CommandArgument(4, "<vendor>")]
        public ESystemVendor Vendor { get; set; }

        [Description("CNPJ do Escritório Contábil")]
        [CommandArgument(5, "<cnpjMaster>")]
        public string CNPJMaster { get; set; }

        [Description("Token para integração")]
        [CommandArgument(6, "<token>")]
        public string Token { get; set; }

        [Description("Id da empresa")]
        [CommandOption("--code-company")]
        public string CodeCompany { get; set; }

        [Description("Código da filial")]
        [CommandOption("--code-subsidiary")]
        public string CodeSubsidiary { get; set; }

        [CommandOption("--usar-centro-de-custo")]
        [Description("Busca por centro de custo (padrão false)")]
        [DefaultValue(false)]
        public bool UseCostCenter { get; set; }

        [CommandOption("--filtrar-filial")]
        [Description("Busca apenas lançamentos da matriz/filial, de acordo com o cnpj (padrão false)")]
        [DefaultValue(false)]
        public bool FilterBySubsidiary { get; set; }

        [CommandOption("--considerar-encerramento")]
        [Description("Considera lançamento de encerramentos na integração (padrão false)")]
        [DefaultValue(false)]
        public bool ConsiderClosingEntries { get; set; }

        [CommandOption("--usar-codigo-conta")]
        [Description("Usa o código da conta como identificado, ao invés da classificação (padrão false)")]
        [DefaultValue(false)]
        public bool UseCodeAsIdentifier { get; set; }

        [CommandOption("--remover-pontos")]
        [Description("Remove os pontos da classificação da conta (padrão false)")]
        [DefaultValue(false)]
        public bool RemoveDots { get; set; }

        [CommandOption("--equalizar-dígitos")]
        [Description("Equaliza a quantidade de dígitos para a classificação/código das contas (padrão false)")]
        [DefaultValue(false)]
        public bool EqualizeAccounts { get; set; }

        [CommandOption("--zeros-a-direita")]
        [Description("Insire os zeros à direia da conta/classificação (padrão false)")]
        [DefaultValue(false)]
        public bool RightZeroes { get; set; }
    }
}
