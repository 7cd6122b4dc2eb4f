/*
 * Marks whether a bank accounting entry is a credit or a debit.
 */
namespace BranoNor.IntegrationAgent.Console.Connectors.Dto;

public enum EBankAccountingClassification
{
    Credit,
    Debit
}
