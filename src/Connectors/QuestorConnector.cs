/*
 * Reads a company's postings for a period from a Firebird database through Dapper, passing every
 * value as a parameter, and turns them into LedgerDto lines that carry each account's running
 * balance. GetLedgerFromCompany settles the company code and builds the filter text and its
 * parameters. It reads the period's debit and credit sides through Sides and the balances before
 * From through _balanceQuery. A month walk then adds each month's movement to a per-account
 * balance, so the months must be taken in order. CreateConnection is the one place where a
 * subclass swaps the database client.
 */
using System.Data.Common;
using BranoNor.Core.Shared.Util;
using BranoNor.IntegrationAgent.Console.Connectors.Base;
using BranoNor.IntegrationAgent.Console.Connectors.Dto;
using BranoNor.IntegrationAgent.Console.Dto;
using Dapper;
using FirebirdSql.Data.FirebirdClient;

namespace BranoNor.IntegrationAgent.Console.Connectors
{
    /// <summary>
    /// Reads Questor's ledger from its Firebird database. The SQL is standard and takes its values
    /// as parameters, so QuestorPostgreeConnector runs it unchanged on PostgreSQL.
    /// </summary>
    public class QuestorConnector : IConnector
    {
        /// <summary>
        /// Dapper's QueryFirst throws when no establishment has the CNPJ.
        /// </summary>
        private const string _companyQuery = "SELECT CODIGOEMPRESA FROM ESTAB WHERE INSCRFEDERAL = @cnpj";

        /// <summary>
        /// One side of each posting: {account} is CONTACTBDEB tagged 'D' or CONTACTBCRED tagged
        /// 'C'. With a cost center, {value} and {costCenter} take that center's share of the
        /// posting from LCTOGER instead of the whole value.
        /// </summary>
        private const string _sideQuery = @"
SELECT P.CLASSIFCONTA AS Account, P.CONTACTB AS AccountNumber, P.DESCRCONTA AS AccountDescription,
       L.DATALCTOCTB AS EntryDate, {value} AS EntryValue, '{nature}' AS Nature, H.DESCRHISTCTB AS History, L.COMPLHIST AS Complement
FROM LCTOCTB L
INNER JOIN PLANOESPEC P ON P.CODIGOEMPRESA = L.CODIGOEMPRESA AND P.CONTACTB = L.{account} AND P.TIPOCONTA = 2
LEFT JOIN HISTORICOCTB H ON H.CODIGOHISTCTB = L.CODIGOHISTCTB
{costCenter}
WHERE L.CODIGOEMPRESA = @company AND {period}{filters}
";

        /// <summary>
        /// Debits less credits per account, summed over the sides that {sides} selects.
        /// </summary>
        private const string _balanceQuery = @"
SELECT S.Account, S.AccountNumber, S.AccountDescription, SUM(CASE WHEN S.Nature = 'D' THEN S.EntryValue ELSE 0 - S.EntryValue END) AS Balance
FROM ({sides}) S
GROUP BY S.Account, S.AccountNumber, S.AccountDescription
";

        /// <summary>
        /// Row shape for both queries. Dapper fills the members named by the column aliases, so
        /// side rows leave Balance at zero and balance rows leave the posting fields at their
        /// defaults.
        /// </summary>
        private class Side
        {
            public string Account { get; set; }
            public int AccountNumber { get; set; }
            public string AccountDescription { get; set; }
            public DateTime EntryDate { get; set; }
            public decimal EntryValue { get; set; }
            public string Nature { get; set; }
            public string History { get; set; }
            public string Complement { get; set; }
            public decimal Balance { get; set; }
        }

        protected virtual DbConnection CreateConnection(string connectionString)
        {
            return new FbConnection(connectionString);
        }

        #region Methods

        public List<string> GetCostCenters(string cnpj, string connectionStr)
        {
            using (var connection = CreateConnection(connectionStr))
            {
                var company = connection.QueryFirst<int>(_companyQuery, new { cnpj = cnpj.CleanCNPJ() });
                // Every cost center with an allocation for the company, at any date, returned as
                // text.
                return connection.Query<int>("SELECT DISTINCT CODIGOCENTROCUSTO FROM LCTOGER WHERE CODIGOEMPRESA = @company ORDER BY CODIGOCENTROCUSTO", new { company })
                    .Select(a => a.ToString()).ToList();
            }
        }

        public async Task<List<LedgerDto>> GetLedgerFromCompany(GetLedgerDto input)
        {
            var cnpj = input.Cnpj.CleanCNPJ();
            input.ReportProgress(5, "Conectando ao Banco de dados");

            using (var connection = CreateConnection(input.ConnectionString))
            {
                // CodeCompany, when given, wins over the establishment found by the CNPJ.
                var company = string.IsNullOrEmpty(input.CodeCompany)
                    ? connection.QueryFirst<int>(_companyQuery, new { cnpj })
                    : int.Parse(input.CodeCompany);
                input.ReportProgress(7, $"Conexão Ok: codigo emp {company}");

                // Shared by the period query and the opening-balance query; cnpj, subsidiary and
                // costCenter are added only when their SQL is. int.Parse throws on a code that is
                // not a number.
                var parameters = new DynamicParameters(new { company, from = input.From, to = input.To });
                var filters = "";
                // Without closing entries, postings whose origin is 'ZZ' are left out. The IS NULL
                // test keeps postings with no origin, which <> alone would drop, since a
                // comparison with null is not true.
                if (!input.ConsiderClosingEntries)
                    filters += " AND (L.CODIGOORIGLCTOCTB IS NULL OR L.CODIGOORIGLCTOCTB <> 'ZZ')";
                // Keeps postings of the company's establishments whose federal registration equals
                // the CNPJ.
                if (input.FilterBySubsidiary)
                {
                    filters += " AND L.CODIGOESTAB IN (SELECT E.CODIGOESTAB FROM ESTAB E WHERE E.CODIGOEMPRESA = L.CODIGOEMPRESA AND E.INSCRFEDERAL = @cnpj)";
                    parameters.Add("cnpj", cnpj);
                }
                if (!string.IsNullOrEmpty(input.CodeSubsidiary))
                {
                    filters += " AND L.CODIGOESTAB = @subsidiary";
                    parameters.Add("subsidiary", int.Parse(input.CodeSubsidiary));
                }
                if (input.CostCenterId != null)
                    parameters.Add("costCenter", int.Parse(input.CostCenterId));

                input.ReportProgress(20, "Lendo lançamentos do razão.");
                // BETWEEN includes both ends. The sort by date is done in memory and is stable, so
                // postings of one date keep the order they came in.
                var entries = connection.Query<Side>(Sides(input, "L.DATALCTOCTB BETWEEN @from AND @to", filters), parameters).OrderBy(a => a.EntryDate).ToList();
                var register = new List<LedgerDto>();
                // With no posting in the period the result is empty, even for accounts holding an
                // opening balance.
                if (!entries.Any())
                    return register;

                // Uses the same sides, filters and cost center as the period query, but takes
                // every posting before From, summed per account into Balance with debits positive.
                var opening = connection.Query<Side>(_balanceQuery.Replace("{sides}", Sides(input, "L.DATALCTOCTB < @from", filters)), parameters).ToList();

                // Every account with a balance before From or a posting in the period, with its
                // running balance.
                var accounts = opening.Concat(entries).GroupBy(a => a.AccountNumber).Select(a => a.First()).OrderBy(a => a.Account).ToList();
                var balances = opening.ToDictionary(a => a.AccountNumber, a => a.Balance);

                // The month gap from From to To: January to March 2023 gives |0 * 12 + 1 - 3| = 2,
                // so the loop makes three passes.
                var months = Math.Abs((input.From.Year - input.To.Year) * 12 + input.From.Month - input.To.Month);
                // Integer share of 50 progress points: a gap of 2 gives 25, with reports at 20, 45
                // and 70; past 50 months it is 0.
                var step = months == 0 ? 50 : 50 / months;
                for (var i = 0; i <= months; i++)
                {
                    input.ReportProgress(20 + step * i, $"Processando Balancete {i + 1}/{months + 1}.");
                    var month = input.From.AddMonths(i);

                    foreach (var account in accounts)
                    {
                        var ofMonth = entries.Where(a => a.AccountNumber == account.AccountNumber && a.EntryDate.Month == month.Month && a.EntryDate.Year == month.Year).ToList();
                        // An account without an opening row starts at zero; each later month reads
                        // the balance written at the end of the month before.
                        var previous = balances.GetValueOrDefault(account.AccountNumber);
                        // previous 100, a 50 debit and a 30 credit give 120.
                        var current = previous + ofMonth.Sum(a => a.Nature == "D" ? a.EntryValue : -a.EntryValue);
                        balances[account.AccountNumber] = current;

                        foreach (var entry in ofMonth)
                        {
                            // All of the account's lines in this month carry the month's opening
                            // and closing balances, not a balance after each posting.
                            register.Add(new LedgerDto
                            {
                                Account = entry.Account,
                                AccountNumber = entry.AccountNumber.ToString(),
                                AccountDescription = entry.AccountDescription,
                                Date = entry.EntryDate,
                                Value = entry.EntryValue,
                                DebitOrCredit = entry.Nature == "D" ? EBankAccountingClassification.Debit : EBankAccountingClassification.Credit,
                                Description = string.Join(" ", new[] { entry.History, entry.Complement }.Where(a => !string.IsNullOrWhiteSpace(a)).Select(a => a.Trim())),
                                ExpenseCenter = input.CostCenterId,
                                PreviousBalance = previous,
                                CurrentBalance = current
                            });
                        }

                        // A balance without a posting this month gets a "-" line carrying it.
                        if (!ofMonth.Any() && current != 0)
                        {
                            // Dated on From's day in this month; Value stays zero.
                            register.Add(new LedgerDto
                            {
                                Account = account.Account,
                                AccountNumber = account.AccountNumber.ToString(),
                                AccountDescription = account.AccountDescription,
                                Date = month,
                                Description = "-",
                                ExpenseCenter = input.CostCenterId,
                                DebitOrCredit = current >= 0 ? EBankAccountingClassification.Debit : EBankAccountingClassification.Credit,
                                PreviousBalance = previous,
                                CurrentBalance = current
                            });
                        }
                    }
                }

                // Reported at 70, whatever the month loop reached.
                input.ReportProgress(70, "enviado para hub");
                return register;
            }
        }

        public List<TaxApurationDto> GetTaxFromCompany(string cnpj, string connectionStr, DateTime from, DateTime to, System.ComponentModel.BackgroundWorker worker)
        {
            throw new NotSupportedException();
        }

        #endregion

        /// <summary>
        /// Joins the debit side, matched to LCTOGER rows of nature 1, and the credit side, nature
        /// -1, with UNION ALL. The template starts and ends with a line break, so the keyword
        /// stands on its own line.
        /// </summary>
        private static string Sides(GetLedgerDto input, string period, string filters)
        {
            string side(string account, string nature, int natureCode)
            {
                // With a cost center, only postings that have an allocation to it are read, and
                // {value} takes the allocated amount.
                var costCenter = input.CostCenterId == null ? ""
                    : $"INNER JOIN LCTOGER G ON G.CODIGOEMPRESA = L.CODIGOEMPRESA AND G.CHAVELCTOCTB = L.CHAVELCTOCTB AND G.NATURLCTOCTB = {natureCode} AND G.CODIGOCENTROCUSTO = @costCenter";
                return _sideQuery.Replace("{account}", account).Replace("{nature}", nature)
                    .Replace("{value}", input.CostCenterId == null ? "L.VALORLCTOCTB" : "G.VALORLCTOGER")
                    .Replace("{costCenter}", costCenter).Replace("{period}", period).Replace("{filters}", filters);
            }
            return side("CONTACTBDEB", "D", 1) + "UNION ALL" + side("CONTACTBCRED", "C", -1);
        }
    }
}
