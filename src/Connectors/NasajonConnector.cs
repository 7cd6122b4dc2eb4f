/*
 * Reads a company's accounting postings and monthly trial balances from a PostgreSQL database
 * through Npgsql and Dapper, and returns them as ledger entries that carry balances.
 * GetLedgerFromCompany looks up the company code by CNPJ and fills the placeholders of two SQL
 * templates with it. It runs the ledger query once for the whole period and the balance query once
 * for each month. It then joins the two results: each entry gets its month's current and previous
 * balance, and each account that has a balance but no entry in a month gets an extra balance-only
 * entry. Progress is reported through input.ReportProgress.
 */
using Flurl;
using Flurl.Http;
using BranoNor.Core.Shared.Util;
using BranoNor.IntegrationAgent.Console.Connectors.Base;
using BranoNor.IntegrationAgent.Console.Connectors.Dto;
using BranoNor.IntegrationAgent.Console.Dto;
using Npgsql;
using Dapper;

namespace BranoNor.IntegrationAgent.Console.Connectors
{
    /// <summary>
    /// IConnector implementation for this database schema; only the ledger method returns data, the
    /// other two members return null or throw.
    /// </summary>
    public class NasajonConnector : IConnector
    {
        /// <summary>
        /// Ledger template; {idEmpresa}, {year}, {startDate} and {endDate} are replaced as plain
        /// text before running. The classificacao CTE keeps leaf accounts (no account names them as
        /// contamae) whose code starts with the code of an account classified under clacon 1 to 4
        /// in that year. lancamentos lists each posting twice, as 'D' on its debit account and as
        /// 'C' on its credit account, skipping tipo 2. Zero values are dropped, and rows come
        /// ordered by account code, date, number and descending order.
        /// </summary>
        private const string _ledgerQuery = @"

WITH classificacao AS (SELECT C.empresa, C.Conta, C.contaanual, C.codigo, C.reduzido, C.nome, C.natconta, C.natsaldo, C.contamae, C.ano, CC.clacon
                              FROM contabil.classificacaocontas AS CC
                              INNER JOIN ns.empresas E ON E.empresa = CC.empresa AND E.empresa = '{idEmpresa}'
                              LEFT JOIN contabil.vwcontas AS C ON C.empresa = CC.empresa AND (C.codigo LIKE (SELECT CO.codigo::varchar||'%' FROM contabil.vwcontas AS CO WHERE CO.ano = {year} AND CO.contaanual = CC.conta)) AND NOT EXISTS (SELECT 1 FROM contabil.vwcontas AS CO WHERE CO.ano = {year} AND CO.contamae = C.conta)
                              WHERE CC.clacon in (1,2,3,4) AND C.ano = {year} AND CC.ano = {year}
                              GROUP BY C.empresa, C.Conta, C.contaanual, C.codigo, C.reduzido, C.nome, C.natconta, C.natsaldo, C.contamae, C.ano, CC.clacon),
     lancamentos AS (SELECT L.data, L.numero, L.ordem, L.historico, L.centrodecusto, C.codigo, C.nome, L.valor, 'D' AS natureza
		     FROM contabil.lancamentos L
		     INNER JOIN ns.estabelecimentos E ON E.estabelecimento = L.estabelecimento AND E.empresa = '{idEmpresa}'
		     INNER JOIN contabil.vwcontas C ON C.contaanual = L.contadebito
		     WHERE L.data BETWEEN '{startDate}' AND '{endDate}' AND L.tipo <> 2
		     UNION ALL
		     SELECT L.data, L.numero, L.ordem, L.historico, L.centrodecusto, C.codigo, C.nome, L.valor, 'C' AS natureza
		     FROM contabil.lancamentos L
		     INNER JOIN ns.estabelecimentos E ON E.estabelecimento = L.estabelecimento AND E.empresa = '{idEmpresa}'
		     INNER JOIN contabil.vwcontas C ON C.contaanual = L.contacredito
		     WHERE L.data BETWEEN '{startDate}' AND '{endDate}' AND L.tipo <> 2)

SELECT C.reduzido AS conta_codigo, C.codigo AS conta_classificacao, R.nome AS conta_nome, R.data, R.historico, CC.codigo AS centrodecusto, R.valor, R.natureza
FROM lancamentos R
LEFT JOIN contabil.vwcentrodecusto CC ON CC.centrodecustoanual = R.centrodecusto
LEFT JOIN classificacao C ON C.codigo = R.codigo
where R.valor <> 0
GROUP BY C.reduzido,C.codigo, R.codigo, R.data, R.numero, R.ordem, R.historico, CC.codigo, R.nome, R.valor, R.natureza, C.clacon
ORDER BY R.codigo, R.data, R.numero, R.ordem DESC
";
        /// <summary>
        /// Balance template with the same placeholders and classification CTE. Balances come from
        /// two database functions, with and without cost center; a cost-center row survives only if
        /// that center exists for the company and year. Rows with mes = 0 are summed as the opening
        /// balance and rows with mes &gt; 0 as the period movement. Rows whose net opening plus net
        /// movement is zero are left out.
        /// </summary>
        private const string _sheetQuery = @"
WITH classificacao AS (SELECT C.empresa, C.Conta, C.contaanual, C.codigo, C.reduzido, C.nome, C.natconta, C.natsaldo, C.contamae, C.ano, CC.clacon
                       FROM contabil.classificacaocontas AS CC
                       INNER JOIN ns.empresas E ON E.empresa = CC.empresa AND E.empresa = '{idEmpresa}'
                       LEFT JOIN contabil.vwcontas AS C ON C.empresa = CC.empresa AND (C.codigo LIKE (SELECT CO.codigo::varchar||'%' FROM contabil.vwcontas AS CO WHERE CO.ano = {year} AND CO.contaanual = CC.conta)) AND NOT EXISTS (SELECT 1 FROM contabil.vwcontas AS CO WHERE CO.ano = {year} AND CO.contamae = C.conta)
                       WHERE CC.clacon in (1,2,3,4) AND C.ano = {year} AND CC.ano = {year}
                       GROUP BY C.empresa, C.Conta, C.contaanual, C.codigo, C.reduzido, C.nome, C.natconta, C.natsaldo, C.contamae, C.ano, CC.clacon), 
                       
     saldos_com_cc AS (SELECT contacodigo, centrodecustocodigo, ano, mes, debito, credito, contamae
			FROM contabil.calcular_saldo_contacontabil_cc_analiticas_empresa('{idEmpresa}', '{startDate}', '{endDate}', true, null) AS
			saldos(contacodigo character varying, centrodecustocodigo character varying, ano integer, mes integer, debito numeric, credito numeric, contamae uuid)),

     saldos_sem_cc AS (SELECT contacodigo, ano, mes, debito, credito, contamae FROM
			contabil.calcular_saldo_contacontabil_semcc_analiticas_empresa('{idEmpresa}', '{startDate}', '{endDate}', true, null) AS
			saldos(contacodigo character varying, ano integer, mes integer, debito numeric, credito numeric, contamae uuid)),
			
     saldos AS (SELECT COM.contacodigo, COM.centrodecustocodigo, COM.ano, COM.mes, COM.debito, COM.credito, COM.contamae, CC.nome AS centrodecustonome
		FROM saldos_com_cc COM
		INNER JOIN contabil.vwcentrodecusto CC ON CC.codigo = COM.centrodecustocodigo AND CC.empresa = '{idEmpresa}' AND CC.ano = {year}
	        UNION ALL
	        SELECT contacodigo, null, ano, mes, debito, credito, contamae, null
	        FROM saldos_sem_cc),

     balancete AS (SELECT C.reduzido AS conta_codigo, C.nome,
			S.contacodigo AS conta_classificacao,
			SUM(CASE WHEN mes = 0 THEN debito ELSE 0 END) AS debito_anterior,
			SUM(CASE WHEN mes = 0 THEN credito ELSE 0 END) AS credito_anterior,
			SUM(CASE WHEN mes > 0 THEN debito ELSE 0 END) AS debito_atual,
			SUM(CASE WHEN mes > 0 THEN credito ELSE 0 END) AS credito_atual,
			S.centrodecustocodigo AS centrodecusto_codigo,
			S.centrodecustonome AS centrodecusto_nome
			FROM saldos S
			LEFT JOIN classificacao C ON C.codigo = S.contacodigo
			GROUP BY S.contacodigo, S.centrodecustocodigo, S.centrodecustonome, C.clacon, C.nome, C.reduzido
			ORDER BY S.contacodigo, S.centrodecustocodigo)

SELECT conta_codigo, conta_classificacao, nome, debito_anterior, credito_anterior, debito_atual, credito_atual, centrodecusto_codigo, centrodecusto_nome
FROM balancete
WHERE ((debito_anterior - credito_anterior) + (debito_atual - credito_atual)) <> 0
";

        #region Methods

        /// <summary>
        /// Ignores both arguments and returns null, so callers must handle a null list.
        /// </summary>
        public List<string> GetCostCenters(string cnpj, string connectionStr)
        {
            return null;
        }

        public async Task<List<LedgerDto>> GetLedgerFromCompany(GetLedgerDto input)
        {
            string error = string.Empty;

            // Keeps only the digits of a formatted CNPJ, e.g. "12.345.678/0001-90" becomes
            // "12345678000190".
            var cnpj = input.Cnpj.Replace("/", "").Replace(".", "").Replace("-", "");

            input.ReportProgress(5, "Conectando ao Banco de dados");

            using (var connection = new NpgsqlConnection(input.ConnectionString))
            {
                if (!string.IsNullOrEmpty(error))
                {
                    throw new Exception("Erro ao integrar com banco de dados: " + error);
                }
                else
                {
                    input.ReportProgress(6, "Conexão Ok");
                    // Matches the CNPJ against the root and order fields joined together. Dapper's
                    // QueryFirst throws when no row matches, so an unknown CNPJ ends the method
                    // here.
                    var empresa = connection.QueryFirst("SELECT empresa FROM ns.empresas WHERE raizcnpj || ordemcnpj = @cnpj", new { cnpj = cnpj.CleanCNPJ() })?.empresa.ToString();
                    input.ReportProgress(7, $"Conexão Ok: codigo emp {empresa}");
                    var query = _ledgerQuery;
                    // Moves To to the last day of its month and drops its time, e.g. a To in
                    // mid-February becomes the 28th or 29th. This changes the caller's input
                    // object, and the month counts below use the new value.
                    input.To = new DateTime(input.To.Year, input.To.Month, DateTime.DaysInMonth(input.To.Year, input.To.Month));
                    query = query.Replace("{idEmpresa}", empresa);
                    query = query.Replace("{startDate}", input.From.ToString("yyyy-MM-dd"));
                    query = query.Replace("{endDate}", input.To.ToString("yyyy-MM-dd"));
                    // The classification year always comes from From, even when the period runs
                    // into a later year.
                    query = query.Replace("{year}", input.From.Year.ToString());
                    // The ledger template is one statement, so a single Read consumes the whole
                    // result.
                    using (var reader = connection.QueryMultiple(query))
                    {
                        input.ReportProgress(20, "Lendo lançamentos do razão.");
                        var register = new List<LedgerDto>();
                        var lancamentos = reader.Read<dynamic>().ToList();
                        foreach (var lancamento in lancamentos)
                        {
                            // Only "c" in any case maps to Credit; any other nature value becomes
                            // Debit.
                            string natureza = lancamento.natureza.ToString().ToLower();
                            register.Add(new LedgerDto
                            {
                                Account = lancamento.conta_classificacao,
                                AccountNumber = lancamento.conta_codigo,
                                AccountDescription = lancamento.conta_nome,
                                Date = lancamento.data,
                                DebitOrCredit = natureza == "c" ? EBankAccountingClassification.Credit : EBankAccountingClassification.Debit,
                                Description = lancamento.historico,
                                Value = Convert.ToDecimal(lancamento.valor)
                            });
                            // Reported once per entry with the same fixed percentage, so the
                            // progress value does not advance inside this loop.
                            input.ReportProgress(23, "Lendo 2");
                        }

                        var sheets = new List<BalanceSheetDto>();

                        // Whole-month distance between From and To, e.g. From in March and To in
                        // June gives |0*12 + 3 - 6| = 3, and the loop runs four times (i = 0..3).
                        var countMonthsBetweenDates = Math.Abs((input.From.Year - input.To.Year) * 12 + input.From.Month - input.To.Month);
                        // Integer split of 50 points of progress, e.g. 3 months gives 16 per
                        // month, so the reported values are 20, 36, 52 and 68; a single-month
                        // period gives 50.
                        var progressPerMonth = countMonthsBetweenDates == 0 ? 50 : 50 / countMonthsBetweenDates;
                        var progressBySheet = 20;
                        for (var i = 0; i <= countMonthsBetweenDates; i++)
                        {
                            input.ReportProgress(progressBySheet, $"Processando Balancete {i + 1}/{countMonthsBetweenDates + 1}.");
                            progressBySheet += progressPerMonth;

                            // Month i starts on From's day of the month, not on the 1st.
                            var referer = input.From.AddMonths(i);

                            var sheetQuery = _sheetQuery;
                            sheetQuery = sheetQuery.Replace("{idEmpresa}", empresa);
                            // The window runs from referer to one day before the same day next
                            // month, e.g. From on 15 March gives 15 March to 14 April.
                            sheetQuery = sheetQuery.Replace("{startDate}", referer.ToString("yyyy-MM-dd"));
                            sheetQuery = sheetQuery.Replace("{endDate}", referer.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd"));
                            // Like the ledger query, every month uses From's year for the
                            // classification and cost-center lookups.
                            sheetQuery = sheetQuery.Replace("{year}", input.From.Year.ToString());

                            // Buffered query with a 180-second command timeout and no parameters.
                            var res = connection.Query(sheetQuery, null, null, true, 180);
                            input.ReportProgress(progressBySheet + 2, "Executando Query");
                            var balanceSheetTemporary = new List<BalanceSheetDto>();
                            foreach (var resultado in res)
                            {
                                // Skips a row only when all four sums are null; a row with any one
                                // value present is kept.
                                if (!(resultado.debito_anterior != null || resultado.credito_anterior != null || resultado.debito_atual != null || resultado.credito_atual != null))
                                {
                                    continue;
                                }

                                // Opening balance is opening debit minus opening credit, with null
                                // read as zero, e.g. 500 debit and 200 credit give 300.
                                decimal previousValue = 0;
                                if (resultado.debito_anterior != null)
                                {
                                    previousValue = resultado.debito_anterior;
                                }
                                if (resultado.credito_anterior != null)
                                {
                                    previousValue = previousValue - resultado.credito_anterior;
                                }

                                decimal debit = 0;
                                if (resultado.debito_atual != null)
                                {
                                    debit = resultado.debito_atual;
                                }

                                decimal credit = 0;
                                if (resultado.credito_atual != null)
                                {
                                    credit = resultado.credito_atual;
                                }

                                var balanceSheetDto = new BalanceSheetDto
                                {
                                    NumberAccount = resultado.conta_codigo,
                                    Account = resultado.conta_classificacao,
                                    AccountDescription = resultado.nome,
                                    Date = referer,
                                    PreviousValue = previousValue,
                                    Debit = debit,
                                    Credit = credit,
                                };
                                // Closing balance is opening plus debit minus credit, e.g. 300 +
                                // 100 - 50 = 350, which is then marked Debit.
                                balanceSheetDto.CurrentValue = balanceSheetDto.PreviousValue + balanceSheetDto.Debit - balanceSheetDto.Credit;

                                balanceSheetTemporary.Add(balanceSheetDto);
                            }
                            // A closing balance of zero or more is marked Debit, as merged rows are.
                            balanceSheetTemporary.ForEach((a) => {
                                if (a.CurrentValue >= 0)
                                {
                                    a.DebitOrCredit = EBankAccountingClassification.Debit;
                                }
                                else
                                {
                                    a.DebitOrCredit = EBankAccountingClassification.Credit;
                                }
                            });
                            sheets.AddRange(balanceSheetTemporary);
                        }

                        input.ReportProgress(70, "enviado para hub");

                        // Without cost centers, all rows of one account and month merge into one,
                        // e.g. two centers with closing 40 and -10 give a single row with closing
                        // 30. Rows stay apart when their descriptions differ, because the
                        // description is part of the key.
                        if (!input.UseCostCenter)
                        {
                            sheets = sheets.GroupBy(a => new { a.NumberAccount, a.Account, a.Date, a.AccountDescription })
                                .Select(a => new BalanceSheetDto
                                {
                                    Account = a.Key.Account,
                                    AccountDescription = a.Key.AccountDescription,
                                    Date = a.Key.Date,
                                    NumberAccount = a.Key.NumberAccount,
                                    Debit = a.Sum(b => b.Debit),
                                    Credit = a.Sum(b => b.Credit),
                                    CurrentValue = a.Sum(b => b.CurrentValue),
                                    PreviousValue = a.Sum(b => b.PreviousValue),
                                    DebitOrCredit = a.Sum(b => b.CurrentValue) >= 0 ? EBankAccountingClassification.Debit : EBankAccountingClassification.Credit,
                                }).ToList();
                        }

                        // Fails when there are no entries at all, or when the first entry has no
                        // classification, which happens when its account has no match in the
                        // classificacao CTE.
                        var firstLed = register.FirstOrDefault();

                        if (firstLed == null)
                        {
                            throw new Exception("Nenhum lançamento encontrado");
                        }
                        else
                        {
                            if (firstLed.Account == null)
                            {
                                throw new Exception("Lançamento encontrado, porem conta não preenchida");
                            }
                        }

                        // Distinct account numbers that have a nonzero closing or opening balance
                        // in any month of the period; these are the accounts that may need a
                        // balance-only entry.
                        var accounts = sheets.Where(a => a.CurrentValue != 0 || a.PreviousValue != 0).Select(a => a.NumberAccount).GroupBy(a => a).Select(a => a.Key).ToList();
                        // Same month count as the balance loop, taken after To was moved to month
                        // end.
                        var months = Math.Abs((input.From.Year - input.To.Year) * 12 + input.From.Month - input.To.Month);

                        for (int i = 0; i <= months; i++)
                        {
                            // Entries are picked by calendar month and year, so entries added in
                            // an earlier pass carry an earlier month and are not picked again.
                            var ofMonth = register.Where(a => a.Date.Month == input.From.AddMonths(i).Month && a.Date.Year == input.From.AddMonths(i).Year).ToList();

                            var sheetOfMonth = sheets.Where(a => a.Date.Month == input.From.AddMonths(i).Month && a.Date.Year == input.From.AddMonths(i).Year).ToList();
                            
                            // Accounts with a balance somewhere in the period but no entry in this
                            // month; Except also removes duplicates.
                            var notFoundAccounts = accounts.Except(ofMonth.GroupBy(a => a.AccountNumber).Select(a => a.Key));

                            foreach (var entry in ofMonth)
                            {
                                // Takes the first matching balance row; when cost centers are
                                // kept, one account can have several rows, and only the first sets
                                // the entry's balances.
                                var sheet = sheetOfMonth.FirstOrDefault(a => a.NumberAccount == entry.AccountNumber);
                                if (sheet != null)
                                {
                                    entry.CurrentBalance = sheet.CurrentValue;
                                    entry.PreviousBalance = sheet.PreviousValue;
                                }
                            }
                            foreach (var add in notFoundAccounts)
                            {
                                // Every row in sheetOfMonth has the same Date, so the ordering
                                // leaves the first matching row as the one used.
                                var sheet = (from a in sheetOfMonth orderby a.Date where a.NumberAccount == add select a).FirstOrDefault();
                                if (sheet != null)
                                {
                                    // The balance-only entry has Description "-", Value left at
                                    // its default and Date set to the start of month i, and it
                                    // keeps the balance row's Debit or Credit mark.
                                    register.Add(new LedgerDto()
                                    {
                                        Account = sheet.Account,
                                        AccountNumber = sheet.NumberAccount,
                                        AccountDescription = sheet.AccountDescription,
                                        CurrentBalance = sheet.CurrentValue,
                                        PreviousBalance = sheet.PreviousValue,
                                        Date = input.From.AddMonths(i),
                                        Description = "-",
                                        DebitOrCredit = sheet.DebitOrCredit,
                                    });
                                }
                            }
                        }

                        input.ReportProgress(71, "enviado para hub 2");
                        // Real entries come first in query order, followed by balance-only entries
                        // appended month by month.
                        return register;
                    }
                }
            }
        }

        /// <summary>
        /// Always throws; tax data is not read by this connector.
        /// </summary>
        public List<TaxApurationDto> GetTaxFromCompany(string cnpj, string connectionStr, DateTime from, DateTime to, System.ComponentModel.BackgroundWorker worker)
        {
            throw new NotSupportedException();
        }

        #endregion
    }
}
