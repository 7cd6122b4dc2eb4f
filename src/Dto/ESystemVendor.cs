/*
 * Numeric codes for the accounting systems that the vendor argument names.
 */
namespace BranoNor.IntegrationAgent.Console.Dto
{
    public enum ESystemVendor
    {
        Teste = 0,
        Questor = 1,
        Fortes = 2,
        Nasajon = 3,
        QuestorPostgree = 4
    }
}
