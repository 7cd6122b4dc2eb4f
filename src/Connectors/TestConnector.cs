using BranoNor.IntegrationAgent.Console.Connectors.Base;
using BranoNor.IntegrationAgent.Console.Connectors.Dto;
using BranoNor.IntegrationAgent.Console.Dto;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;

namespace BranoNor.IntegrationAgent.Console.Connectors;
public class TestConnector : IConnector
{
	public List<string> GetCostCenters(string cnpj, string connectionStr)
	{
		throw new NotImplementedException();
	}

	public async Task<List<LedgerDto>> GetLedgerFromCompany(GetLedgerDto input)
	{
		var response = new List<LedgerDto>();
		// Whole-month distance that ignores days and, being absolute, also works when From is
		// after To; Jan 2023 to Mar 2023 gives |0*12 + 1 - 3| = 2.
		var totalMonths = Math.Abs((input.From.Year - input.To.Year) * 12 + input.From.Month - input.To.Month);
		// A single-month range avoids dividing by zero; otherwise integer division spreads 50
		// points, e.g. 2 months gives 25 per step.
		var percentageMonth = totalMonths == 0 ? 50 : 50 / totalMonths;
		var percentageCounter = 20;

		for (int i = 0; i <= totalMonths; i++)
		{
			input.ReportProgress(percentageCounter, $"Processando Mês {i + 1}/{totalMonths + 1}.");
			percentageCounter += percentageMonth;
			var month = input.From.AddMonths(i);

			response.Add(new LedgerDto()
			{
				Account = "Teste",
				AccountDescription = "Teste",
				AccountNumber = "Teste",
				CurrentBalance = 123123,
				Date = month,
				DebitOrCredit = EBankAccountingClassification.Credit,
				Description = "Teste",
				ExpenseCenter = "Teste",
				PreviousBalance = 123123,
				Value = 123123,

			});
		}

		return response;
	}

	public List<TaxApurationDto> GetTaxFromCompany(string cnpj, string connectionStr, DateTime from, DateTime to, BackgroundWorker worker)
	{
		throw new NotImplementedException();
	}
}
