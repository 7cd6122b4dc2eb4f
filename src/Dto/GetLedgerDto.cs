using Spectre.Console;

namespace BranoNor.IntegrationAgent.Console.Dto
{
    /// <summary>
    /// What a connector needs to read one company's ledger, and the progress task it reports to.
    /// </summary>
    public class GetLedgerDto
    {
        public string Cnpj { get; set; }
        public string ConnectionString { get; set; }
        public DateTime From { get; set; }
        public DateTime To { get; set; }
        public bool ConsiderClosingEntries { get; set; }
        public bool FilterBySubsidiary { get; set; }
        public bool UseCostCenter { get; set; }
        public string CostCenterId { get; set; }
        public string CodeCompany { get; set; }
        public string CodeSubsidiary { get; set; }
        public ProgressTask Worker { get; set; }

        public void ReportProgress(int value, string description)
        {
            Worker.Value = value;
            Worker.Description = description;
        }
    }
}
