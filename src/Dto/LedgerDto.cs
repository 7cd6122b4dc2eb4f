using BranoNor.IntegrationAgent.Console.Connectors.Dto;

namespace BranoNor.IntegrationAgent.Console.Dto
{
    /// <summary>
    /// One ledger line as the platform receives it: Account is the classification ("1.1.01"),
    /// AccountNumber the account's own code ("123").
    /// </summary>
    public class LedgerDto
    {
        public string Account { get; set; }
        public string AccountNumber { get; set; }
        public string AccountDescription { get; set; }
        public string Description { get; set; }
        public string ExpenseCenter { get; set; }
        public DateTime Date { get; set; }
        public decimal Value { get; set; }
        public decimal CurrentBalance { get; set; }
        public decimal PreviousBalance { get; set; }
        public EBankAccountingClassification DebitOrCredit { get; set; }
    }
}
