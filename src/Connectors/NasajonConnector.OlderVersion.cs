/*
 * Reads one company's ledger postings and monthly trial balances from a PostgreSQL accounting
 * database (schemas contabil and ns) through Dapper, and merges them into LedgerDto lines.
 * GetLedgerFromCompany finds the company's id by CNPJ, fills the SQL templates by text
 * replacement, turns every posting side of the period into a line, then runs the sheet query once
 * per month into BalanceSheetDto rows. A second month walk copies each month's opening and closing
 * balances onto that month's lines and adds a "-" line for an account with a balance but no
 * posting. In December it also rewrites each account's last posting from the sheet.
 */
using System.Linq.Expressions;
using Dapper;
using BranoNor.Core.Shared.Util;
using BranoNor.IntegrationAgent.Console.Dto;
using BranoNor.IntegrationAgent.Console.Connectors.Dto;
using Npgsql;

namespace BranoNor.IntegrationAgent.Console.Connectors;

public class NasajonConnector : Base.IConnector
{
    /// <summary>
    /// Returns one row per side of each posting in the period. The debit side joins the account in
    /// contadebito and is tagged 'D'; the credit side joins the account in contacredito and is
    /// tagged 'C'; postings of tipo 2 are left out. The classificacao CTE gives its clacon, limited
    /// to 1 to 4, to each leaf account (one that is no account's contamae) whose code starts with a
    /// classified account's code. Rows come ordered by account code, date and numero, with ordem
    /// descending.
    /// </summary>
    private const string _ledgerQuery = @"

WITH classificacao AS (SELECT C.codigo, CC.clacon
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

SELECT R.codigo AS conta_codigo, C.clacon AS conta_classificacao, R.nome AS conta_nome, R.data, R.historico, CC.codigo AS centrodecusto, R.valor, R.natureza
FROM lancamentos R
LEFT JOIN contabil.vwcentrodecusto CC ON CC.centrodecustoanual = R.centrodecusto
LEFT JOIN classificacao C ON C.codigo = R.codigo
GROUP BY R.codigo, R.data, R.numero, R.ordem, R.historico, CC.codigo, R.nome, R.valor, R.natureza, C.clacon
ORDER BY R.codigo, R.data, R.numero, R.ordem DESC;
";
    
    /// <summary>
    /// Returns one row per account and cost center for the window: rows with mes 0 are summed into
    /// the _anterior columns and rows with a later mes into the _atual columns. Balances with a
    /// cost center take the center's name, and those without one have null center fields. The final
    /// WHERE drops rows whose opening balance plus movement nets to zero.
    /// </summary>
    private const string _sheetQuery = @"
WITH classificacao AS (SELECT C.codigo, CC.clacon, C.nome
                       FROM contabil.classificacaocontas AS CC
                       INNER JOIN ns.empresas E ON E.empresa = CC.empresa AND E.empresa = '{idEmpresa}'
                       LEFT JOIN contabil.vwcontas AS C ON C.empresa = CC.empresa AND (C.codigo LIKE (SELECT CO.codigo::varchar||'%' FROM contabil.vwcontas AS CO WHERE CO.ano = {year} AND CO.contaanual = CC.conta)) AND NOT EXISTS (SELECT 1 FROM contabil.vwcontas AS CO WHERE CO.ano = {year} AND CO.contamae = C.conta)
                       WHERE CC.clacon in (1,2,3,4) AND C.ano = {year} AND CC.ano = {year}
                       GROUP BY C.empresa, C.Conta, C.contaanual, C.codigo, C.reduzido, C.nome, C.natconta, C.natsaldo, C.contamae, C.ano, CC.clacon), 
                       
     saldos_com_cc AS (SELECT contacodigo, centrodecustocodigo, ano, mes, debito, credito, contamae
			FROM contabil.calcular_saldo_contacontabil_cc_analiticas_empresa('{idEmpresa}', '{startDate}', '{endDate}', true, null) AS
			saldos(contacodigo character varying, centrodecustocodigo character varying, ano integer, mes integer, debito numeric, credito numeric, contamae uuid)),

     saldos_sem_cc AS (SELECT contacodigo, ano, mes, debito, credito, contamae FROM
			contabil.calcular_saldo_contacontabil_semcc_analiticas_empresa('{idEmpresa}', '{startDate}', '{endDate}', true) AS
			saldos(contacodigo character varying, ano integer, mes integer, debito numeric, credito numeric, contamae uuid)),
			
     saldos AS (SELECT COM.contacodigo, COM.centrodecustocodigo, COM.ano, COM.mes, COM.debito, COM.credito, COM.contamae, CC.nome AS centrodecustonome
		FROM saldos_com_cc COM
		INNER JOIN contabil.vwcentrodecusto CC ON CC.codigo = COM.centrodecustocodigo AND CC.empresa = '{idEmpresa}' AND CC.ano = {year}
	        UNION ALL
	        SELECT contacodigo, null, ano, mes, debito, credito, contamae, null
	        FROM saldos_sem_cc),

     balancete AS (SELECT S.contacodigo AS conta_codigo,
            C.nome,
			C.clacon AS conta_classificacao,
			SUM(CASE WHEN mes = 0 THEN debito ELSE 0 END) AS debito_anterior,
			SUM(CASE WHEN mes = 0 THEN credito ELSE 0 END) AS credito_anterior,
			SUM(CASE WHEN mes > 0 THEN debito ELSE 0 END) AS debito_atual,
			SUM(CASE WHEN mes > 0 THEN credito ELSE 0 END) AS credito_atual,
			S.centrodecustocodigo AS centrodecusto_codigo,
			S.centrodecustonome AS centrodecusto_nome
			FROM saldos S
			LEFT JOIN classificacao C ON C.codigo = S.contacodigo
			GROUP BY S.contacodigo, S.centrodecustocodigo, S.centrodecustonome, C.clacon
			ORDER BY S.contacodigo, S.centrodecustocodigo)

SELECT conta_codigo, conta_classificacao, nome, debito_anterior, credito_anterior, debito_atual, credito_atual, centrodecusto_codigo, centrodecusto_nome
FROM balancete
WHERE ((debito_anterior - credito_anterior) + (debito_atual - credito_atual)) <> 0;

			

	
";
    public List<string> GetCostCenters(string cnpj, string connectionStr) { return null; }

    public async Task<List<LedgerDto>> GetLedgerFromCompany(GetLedgerDto input)
    {
        var error = string.Empty;

        var cnpj = input.Cnpj.Replace("/", "").Replace(".", "").Replace("-", "");
        
        input.ReportProgress(5, "Conectando ao Banco de dados");
        
        using (var connection = new NpgsqlConnection(input.ConnectionString))
        {
            if (!string.IsNullOrEmpty(error))
            {
                throw new Exception($"Erro ao integrar com banco de dados: {error}");
            }
            
            // Matches the CNPJ against raizcnpj and ordemcnpj joined together, so it expects the
            // 14 digits with no separators; Dapper's QueryFirst throws when no company matches,
            // which ends the call.
            var empresa = connection.QueryFirst("SELECT empresa FROM ns.empresas WHERE raizcnpj || ordemcnpj = @cnpj", new { cnpj = cnpj.CleanCNPJ() })?.empresa.ToString();
            var query = _ledgerQuery;

            // Moves To to the last day of its month and writes it back into input, dropping any
            // time of day: 2023-03-10 becomes 2023-03-31, so the ledger query covers whole months.
            input.To = new DateTime(input.To.Year, input.To.Month, DateTime.DaysInMonth(input.To.Year, input.To.Month));
            
            // The placeholders are replaced as plain text; {year}, which picks the year the
            // account classification is read for, always takes From's year.
            query = query.Replace("{idEmpresa}", empresa)
                .Replace("{startDate}", input.From.ToString("yyyy-MM-dd"))
                .Replace("{endDate}", input.To.ToString("yyyy-MM-dd"))
                .Replace("{year}", input.From.Year.ToString());

            // The text holds a single SELECT, so the first Read below gets all the rows as dynamic
            // objects whose members are the query's column aliases.
            using var multi = connection.QueryMultiple(query);
            input.ReportProgress(20, "Lendo lançamentos do razão.");
            
            var ledgers = new List<LedgerDto>();

            var itens = multi.Read().ToList();

            foreach (var row in itens)
            {
                // natureza is the 'D' or 'C' that the query tags each side with; only "c" maps to
                // Credit, so any other value gives Debit.
                string nat = row.natureza.ToString().ToLower();

                ledgers.Add(new LedgerDto
                {
                    Account = row.conta_classificacao?.ToString(),
                    AccountNumber = row.conta_codigo.ToString(),
                    AccountDescription = row.conta_nome,
                    Value = row.valor,
                    Date = row.data,
                    DebitOrCredit = nat == "c" ? EBankAccountingClassification.Credit : EBankAccountingClassification.Debit,
                    Description = row.historico
                });
            }
            
            // Pega balancete
            var balanceSheets = new List<BalanceSheetDto>();

            // Counts the months from From to To, less one: From in January 2023 and To in March
            // 2023 give |0 * 12 + 1 - 3| = 2, so the loop below runs for three months.
            var totalChunks = Math.Abs((input.From.Year - input.To.Year) * 12 + input.From.Month - input.To.Month);
            // Shares 50 progress points between the months by integer division: a gap of 2 gives
            // 25, so the reports read 20, 45 and 70.
            var progress = totalChunks == 0 ? 50 : 50 / totalChunks;
            var positionProgress = 20;

            for (var i = 0; i <= totalChunks; i++)
            {
                input.ReportProgress(positionProgress, $"Processando Balancete {i + 1}/{totalChunks + 1}.");
                positionProgress += progress;
                
                // Keeps From's day, so every sheet row of month i carries the same Date; the query
                // covers that month alone.
                var fromBalanceSheet = input.From.AddMonths(i);

                // The window runs from fromBalanceSheet to the day before the same day of the next
                // month: from 2023-02-01 it ends on 2023-02-28, and from 2023-01-15 it ends on
                // 2023-02-14.
                query = _sheetQuery.Replace("{idEmpresa}", empresa)
                    .Replace("{startDate}", fromBalanceSheet.ToString("yyyy-MM-dd"))
                    .Replace("{endDate}", fromBalanceSheet.AddMonths(1).AddDays(-1).ToString("yyyy-MM-dd"))
                    .Replace("{year}", input.From.Year.ToString());

                var table = connection.Query(query).ToList();
                var temp = new List<BalanceSheetDto>();

                foreach (var row in table)
                {
                    // Skips a row only when all four sums are null; any one of them present keeps
                    // it.
                    if (!(row.debito_anterior != null || row.credito_anterior != null ||
                          row.debito_atual != null || row.credito_atual != null))
                    {
                        continue;
                    }

                    // previous is the opening balance, debit less credit, with a null side counted
                    // as zero: debito_anterior 500 and credito_anterior 200 give 300.
                    decimal previous = 0;
                    if (row.debito_anterior != null)
                    {
                        previous = row.debito_anterior;
                    }

                    if (row.credito_anterior != null)
                    {
                        previous = previous - row.credito_anterior;
                    }

                    decimal debit = 0;
                    if (row.debito_atual != null)
                    {
                        debit = row.debito_atual;
                    }

                    decimal credit = 0;
                    if (row.credito_atual != null)
                    {
                        credit = row.credito_atual;
                    }

                    var sheet = new BalanceSheetDto
                    {
                        NumberAccount = row.conta_codigo.ToString(),
                        Account = row.conta_classificacao?.ToString(),
                        AccountDescription = row.nome,
                        Date = fromBalanceSheet,
                        PreviousValue = previous,
                        Debit = debit,
                        Credit = credit
                    };

                    // Closing balance in debit-positive terms: previous 300, debit 100 and credit
                    // 450 give -50, which the loop below marks Credit.
                    sheet.CurrentValue = sheet.PreviousValue + sheet.Debit - sheet.Credit;

                    temp.Add(sheet);
                }

                // A closing balance of zero or more is marked Debit.
                temp.ForEach(a =>
                {
                    if (a.CurrentValue >= 0)
                    {
                        a.DebitOrCredit = EBankAccountingClassification.Debit;
                    }
                    else
                    {
                        a.DebitOrCredit = EBankAccountingClassification.Credit;
                    }
                });

                balanceSheets.AddRange(temp);
            }

            // Distinct account numbers that have a non-zero opening or closing balance in any
            // month of the period; these are the accounts the walk below may give a "-" line or a
            // year-end update.
            var accToVerify = balanceSheets.Where(a => a.CurrentValue != decimal.Zero || a.PreviousValue != decimal.Zero)
                .Select(a => a.NumberAccount).GroupBy(a => a).Select(a => a.Key).ToList();

            var totalChunksForBalanceSheet = Math.Abs((input.From.Year - input.To.Year) * 12 + input.From.Month - input.To.Month);

            for (var i = 0; i <= totalChunksForBalanceSheet; i++)
            {
                // Picks the month's lines by the year and month of Date. The "-" lines added in
                // this loop are dated in month i but are added after this list is built, so they
                // are never in it.
                var currentLedger = ledgers.Where(a =>
                    a.Date.Month == input.From.AddMonths(i).Month &&
                    a.Date.Year == input.From.AddMonths(i).Year).ToList();

                var currentBalanceSheet = balanceSheets.Where(a =>
                    a.Date.Month == input.From.AddMonths(i).Month &&
                    a.Date.Year == input.From.AddMonths(i).Year).ToList();

                // Accounts with a balance somewhere in the period but no posting in this month.
                var diff = accToVerify
                    .Except(currentLedger.GroupBy(a => a.AccountNumber).Select(a => a.Key));

                foreach (var led in currentLedger)
                {
                    // An account with no sheet row this month (its balance nets to zero) gets zero
                    // balances.
                    led.CurrentBalance = currentBalanceSheet.FirstOrDefault(a => a.NumberAccount == led.AccountNumber)
                        ?.CurrentValue ?? 0;
                    
                    // Takes the same first sheet row of the account as the line above; when the
                    // account has rows for several cost centers, only that first row's balances
                    // are used.
                    led.PreviousBalance = currentBalanceSheet
                        .FirstOrDefault(a => a.NumberAccount == led.AccountNumber)
                        ?.PreviousValue ?? 0;
                }

                foreach (var account in diff)
                {
                    // Every sheet row of a month carries the same Date, so the ordering keeps the
                    // rows as they came and the account's first row is taken.
                    var lastBalance = currentBalanceSheet.OrderBy(a => a.Date).FirstOrDefault(a => a.NumberAccount == account);

                    // An account with no sheet row this month gets no added line.
                    if (lastBalance == null)
                    {
                        continue;
                    }

                    // The added line has no Value and is dated on From's day in month i, e.g.
                    // 2023-02-15 when From is 2023-01-15.
                    ledgers.Add(new LedgerDto()
                    {
                        Account = lastBalance.Account,
                        AccountNumber = lastBalance.NumberAccount,
                        Date = input.From.AddMonths(i),
                        AccountDescription = lastBalance.AccountDescription,
                        Description = "-",
                        DebitOrCredit = lastBalance.DebitOrCredit,
                        CurrentBalance = lastBalance.CurrentValue,
                        PreviousBalance = lastBalance.PreviousValue
                    });
                }
                
                // Only a December month goes on to the year-end step below.
                if (input.From.AddMonths(i).Month != 12)
                {
                    continue;
                }
                
                foreach (var acc in accToVerify)
                {
                    // currentLedger holds the same LedgerDto objects as ledgers, so setting fields
                    // on this posting changes the returned line. Among postings of the same date,
                    // the one that came last from the query is taken.
                    var lastLaunch = currentLedger.OrderBy(a => a.Date).LastOrDefault(a => a.AccountNumber == acc);

                    if (lastLaunch == null)
                    {
                        continue;
                    }
                    
                    var balance = balanceSheets
                        .Where(a =>
                            a.Date.Month == input.From.AddMonths(i).Month &&
                            a.Date.Year == input.From.AddMonths(i).Year)
                        .OrderBy(a => a.Date)
                        .FirstOrDefault(a => a.NumberAccount == lastLaunch.AccountNumber);
                    
                    if (balance == null)
                    {
                        continue;
                    }

                    lastLaunch.CurrentBalance = balance.CurrentValue;
                    lastLaunch.PreviousBalance = balance.PreviousValue;
                    // Value becomes the sheet's movement: previous 1000 and current 1200 give 200,
                    // replacing the posting's own amount.
                    lastLaunch.Value = lastLaunch.CurrentBalance - lastLaunch.PreviousBalance;
                }
            }

            return ledgers;
        }
    }
}
