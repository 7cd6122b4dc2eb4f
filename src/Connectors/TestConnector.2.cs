using System.ComponentModel;
using BranoNor.IntegrationAgent.Console.Connectors.Base;
using BranoNor.IntegrationAgent.Console.Connectors.Dto;
using BranoNor.IntegrationAgent.Console.Dto;

namespace BranoNor.IntegrationAgent.Console.Connectors
{
    /// <summary>
    /// Returns one fixed sample entry per month; cost-center and tax queries throw.
    /// </summary>
    public class TestConnector : IConnector
    {
        public List<string> GetCostCenters(string cnpj, string connectionStr)
        {
            throw new NotImplementedException();
        }

        public async Task<List<LedgerDto>> GetLedgerFromCompany(GetLedgerDto input)
        {
            var result = new List<LedgerDto>() { };
            // Absolute month span, ignoring days: Jan to Apr gives 3, and the inclusive loop
            // yields 4 entries.
            var months = Math.Abs((input.From.Year - input.To.Year) * 12 +
                                  input.From.Month - input.To.Month);
            // Spreads about 50 points by integer division: 3 months gives 16, reporting 20, 36,
            // 52, 68.
            int perMonth = months == 0 ? 50 : 50 / months;
            int progress = 20;

            for (var k = 0; k <= months; k++)
            {
                // Reported before incrementing, so the first month shows 20.
                input.ReportProgress(progress, $"Processando Mês {k + 1}/{months + 1}.");
                progress += perMonth;
                var date = input.From.AddMonths(k);

                result.Add(new LedgerDto()
                {
                    Account = "Teste",
                    AccountDescription = "Teste",
                    AccountNumber = "Teste",
                    CurrentBalance = 123123,
                    Date = date,
                    DebitOrCredit = EBankAccountingClassification.Credit,
                    Description = "Teste",
                    ExpenseCenter = "Teste",
                    PreviousBalance = 123123,
                    Value = 123123

                });
            }

            return result;
        }

        public List<TaxApurationDto> GetTaxFromCompany(string cnpj, string connectionStr, DateTime @from, DateTime to,
            BackgroundWorker worker)
        {
            throw new NotImplementedException();
        }
    }
}
