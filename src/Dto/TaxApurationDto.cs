namespace BranoNor.IntegrationAgent.Console.Dto
{
    /// <summary>
    /// A company's tax apuration; no connector fills it yet.
    /// </summary>
    public class TaxApurationDto
    {
    }
}
