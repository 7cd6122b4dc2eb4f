/*
 * Carries one balance-sheet row between connectors: account identity, date, current and previous
 * values, cost center, debit and credit amounts, and a debit-or-credit classification.
 */
using System;

namespace BranoNor.IntegrationAgent.Console.Connectors.Dto;
public class BalanceSheetDto
{
	public string Account { get; set; }

	public string AccountDescription { get; set; }

	public DateTime Date { get; set; }

	public decimal CurrentValue { get; set; }

	public decimal PreviousValue { get; set; }

	public string CostCenter { get; set; }

	public decimal Debit { get; set; }

	public decimal Credit { get; set; }

	public bool IsFromBalanceSheet { get; set; }

	public EBankAccountingClassification DebitOrCredit { get; set; }
	public string NumberAccount { get; set; }
}
