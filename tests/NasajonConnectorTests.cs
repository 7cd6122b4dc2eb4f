/*
 * Runs vendor 3 against the Nasajon database for company id 2 and checks the uploaded entries.
 * There is one entry per posting side, carrying the month's opening and closing balances, plus
 * entries described "-" with zero value for accounts in a month. The local Integrate fixes the
 * eight positional arguments and appends any options, so each test varies only its flags. A
 * separate test uses company id 1, whose CNPJ the database lacks, to check the reported failure.
 */
using Xunit;
using static BranoNor.IntegrationAgent.Console.Tests.Agent;

namespace BranoNor.IntegrationAgent.Console.Tests;

/// <summary>Vendor 3 on the Nasajon stand-in (stubs/nasajon.sql), February and March 2024.</summary>
public class NasajonConnectorTests
{
    const string Cnpj = "22.333.444/0001-55";

    /// <summary>
    /// The spread places the options after the token, so flags always follow the positional
    /// arguments.
    /// </summary>
    static Run Integrate(params string[] options) =>
        Agent.Integrate(2, ["integrar", Cnpj, Nasajon, "2024-02-01", "2024-03-31", "3", Office, Token, .. options]);

    [Fact]
    public void Integrates_each_posting_side_with_the_months_balances_and_dash_lines()
    {
        var run = Integrate();

        Assert.Equal(0, run.ExitCode);
        Assert.Equal(9, run.Entries.Count);
        var sale = Assert.Single(run.Entries, a => a.AccountNumber == "10" && a.Date == new DateTime(2024, 2, 15));
        // Comparing tuples checks seven fields of the sale in one assertion.
        Assert.Equal(("1.1.01", "Caixa", "Venda a vista", 500m, 600m, 800m, 1), (sale.Account, sale.AccountDescription, sale.Description, sale.Value, sale.PreviousBalance, sale.CurrentBalance, sale.DebitOrCredit));
        var rent = run.One("40", "2024-03", "Aluguel de marco");
        Assert.Equal((300m, 600m), (rent.PreviousBalance, rent.CurrentBalance));
        // Account 11 gets a February dash entry with value 0 and its balance unchanged at 400.
        var banks = run.One("11", "2024-02", "-");
        Assert.Equal(("1.1.02", 0m, 400m, 400m), (banks.Account, banks.Value, banks.PreviousBalance, banks.CurrentBalance));
        // Dash entries are dated the first day of their month.
        Assert.Equal(new DateTime(2024, 3, 1), run.One("10", "2024-03", "-").Date);
    }

    [Fact]
    public void Cost_center_option_keeps_one_balance_row_per_center()
    {
        // Aluguel's February posting has cost center 01, its March posting none: merged, March
        // closes at 600; per center, the entry takes the center's row, which closes at 300.
        var run = Integrate("--usar-centro-de-custo");
        var rent = run.One("40", "2024-03", "Aluguel de marco");

        Assert.Equal((300m, 300m), (rent.PreviousBalance, rent.CurrentBalance));
        // Vendas closes March with a credit balance.
        Assert.Equal(0, run.One("30", "2024-03", "-").DebitOrCredit);
    }

    [Fact]
    public void Company_missing_from_the_database_fails_the_run()
    {
        // This CNPJ has no row in the Nasajon data, so the lookup fails and its raw message is
        // what gets reported.
        var run = Agent.Integrate(1, "integrar", "12.345.678/0001-95", Nasajon, "2024-02-01", "2024-03-31", "3", Office, Token);

        run.AssertReported("12.345.678/0001-95", "Sequence contains no elements");
        Assert.Null(run.Entries);
    }

    /// <summary>
    /// From the data: --remover-pontos turns 1.1.01 into 1101, --equalizar-dígitos pads it to eight
    /// digits as 00001101, and --zeros-a-direita puts the zeros on the right, giving 11010000.
    /// </summary>
    [Theory]
    [InlineData("00000010", "1.1.01 - Caixa", "--usar-codigo-conta")]
    [InlineData("1101", "Caixa", "--remover-pontos")]
    [InlineData("00001101", "Caixa", "--remover-pontos", "--equalizar-dígitos")]
    [InlineData("11010000", "Caixa", "--remover-pontos", "--equalizar-dígitos", "--zeros-a-direita")]
    public void Account_code_options_rewrite_the_account(string account, string description, params string[] options)
    {
        // The same February sale on account 10 is checked under every set of flags.
        var sale = Integrate(options).One("10", "2024-02", "Venda a vista");

        Assert.Equal((account, description), (sale.Account, sale.AccountDescription));
    }
}
