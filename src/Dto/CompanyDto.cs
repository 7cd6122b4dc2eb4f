namespace BranoNor.IntegrationAgent.Console.Dto
{
    /// <summary>
    /// A company of the office as the platform lists it; AccountingAccountPlan is null until one
    /// is configured.
    /// </summary>
    public class CompanyDto
    {
        public long Id { get; set; }
        public string CNPJ { get; set; }
        public string Name { get; set; }
        public AccountingAccountPlanDto AccountingAccountPlan { get; set; }
    }

    public class AccountingAccountPlanDto
    {
        public int NumberOfDigitsAnalyticalAccount { get; set; }
    }
}
