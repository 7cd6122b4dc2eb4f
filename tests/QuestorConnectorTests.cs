/*
 * Checks vendors 1 and 4 against the Questor sample for company id 3 over January and February
 * 2024. AssertSample holds the shared expectations, so Firebird, PostgreSQL and vendor 1 pointed
 * at PostgreSQL are all held to the same eight entries. The remaining tests add one option at a
 * time: cost centers, closing entries, establishment filters and an explicit company code. A last
 * test covers a period with no postings.
 */
using Xunit;
using static BranoNor.IntegrationAgent.Console.Tests.Agent;

namespace BranoNor.IntegrationAgent.Console.Tests;

/// <summary>Vendors 1 and 4 on the Questor stand-in (stubs/questor.sql), January and February 2024.</summary>
public class QuestorConnectorTests
{
    const string Cnpj = "98.765.432/0001-98";

    /// <summary>
    /// Vendor and connection string are parameters so that one helper serves both databases and
    /// both vendors.
    /// </summary>
    static Run Integrate(string vendor, string connectionString, params string[] options) =>
        Agent.Integrate(3, ["integrar", Cnpj, connectionString, "2024-01-01", "2024-02-29", vendor, Office, Token, .. options]);

    static void AssertSample(Run run)
    {
        Assert.Equal(0, run.ExitCode);
        Assert.Equal(8, run.Entries.Count);
        var deposit = run.One("5", "2024-01", "DEPOSITO BANCARIO");
        // The CAIXA deposit has value 400 and DebitOrCredit 0, with its balance going from 1000 to
        // 800 in January.
        Assert.Equal(("1.1.01.001", "CAIXA", 400m, 0, 1000m, 800m), (deposit.Account, deposit.AccountDescription, deposit.Value, deposit.DebitOrCredit, deposit.PreviousBalance, deposit.CurrentBalance));
        var rent = run.One("6", "2024-02", "PAGAMENTO DE ALUGUEL FEVEREIRO");
        Assert.Equal((400m, 100m), (rent.PreviousBalance, rent.CurrentBalance));
        var sales = run.One("30", "2024-02", "-");
        // Balances keep their sign: the sales account stays at -1200 through February.
        Assert.Equal((-1200m, -1200m), (sales.PreviousBalance, sales.CurrentBalance));
    }

    [Fact]
    public void Vendor_4_integrates_from_PostgreSQL() => AssertSample(Integrate("4", QuestorPostgres));

    [Fact]
    public void Vendor_1_integrates_from_Firebird() => AssertSample(Integrate("1", QuestorFirebird));

    /// <summary>
    /// The connection string is the same one vendor 4 uses, so a pass shows vendor 1 reading the
    /// PostgreSQL server.
    /// </summary>
    [Fact]
    public void Vendor_1_falls_back_to_PostgreSQL_when_the_server_is_no_Firebird() => AssertSample(Integrate("1", QuestorPostgres));

    // Vendor 1 on PostgreSQL takes the fallback.
    [Theory]
    [InlineData("4")]
    [InlineData("1")]
    public void Cost_center_option_queries_each_center_for_its_share(string vendor)
    {
        var run = Integrate(vendor, QuestorPostgres, "--usar-centro-de-custo");

        Assert.Equal(0, run.ExitCode);
        // Order sorts the tuples so that upload order does not matter; centers 10 and 20 take 180
        // and 120.
        Assert.Equal([("10", 180m, 180m), ("20", 120m, 120m)], run.Entries.Select(a => (a.ExpenseCenter, a.Value, a.CurrentBalance)).Order());
    }

    [Fact]
    public void Closing_entries_come_in_only_when_asked()
    {
        var run = Integrate("4", QuestorPostgres, "--considerar-encerramento");

        var closing = run.One("30", "2024-02", "ENCERRAMENTO DO PERIODO");
        // The closing entry brings the sales account from the sample's -1200 down to zero.
        Assert.Equal((-1200m, 0m), (closing.PreviousBalance, closing.CurrentBalance));
    }

    [Fact]
    public void Establishment_filters_keep_one_establishment()
    {
        var headOffice = Integrate("4", QuestorPostgres, "--filtrar-filial");
        var branch = Integrate("4", QuestorPostgres, "--code-subsidiary", "2");

        // --filtrar-filial drops the NF 11 posting, while the branch run with subsidiary code 2
        // keeps it as its only non-dash entry.
        Assert.DoesNotContain(headOffice.Entries, a => a.Description.Contains("NF 11"));
        var deposit = headOffice.One("5", "2024-01", "DEPOSITO BANCARIO");
        // With the 200 from NF 11 gone, the head office deposit closes January at 600, where the
        // full sample closes at 800.
        Assert.Equal((1000m, 600m), (deposit.PreviousBalance, deposit.CurrentBalance));
        Assert.All(branch.Entries.Where(a => a.Description != "-"), a => Assert.Equal("VENDA A VISTA NF 11", a.Description));
        var sale = branch.One("5", "2024-01", "VENDA A VISTA NF 11");
        Assert.Equal((0m, 200m), (sale.PreviousBalance, sale.CurrentBalance));
    }

    [Theory]
    [InlineData("4")]
    [InlineData("1")]
    public void Code_company_wins_over_the_CNPJ(string vendor)
    {
        var run = Integrate(vendor, QuestorPostgres, "--code-company", "2");

        // Under company code 2, account 30 is described as RECEITA DE SERVICOS, which shows that
        // the code, not the CNPJ, chose the company.
        Assert.Equal("RECEITA DE SERVICOS", run.One("30", "2024-01", "VENDA A VISTA NF 1").AccountDescription);
    }

    [Fact]
    public void Period_without_postings_is_reported()
    {
        // June 2023 has no postings in the sample, and this is reported as a GetLedger error like
        // the other failures.
        var run = Agent.Integrate(3, "integrar", Cnpj, QuestorPostgres, "2023-06-01", "2023-06-30", "4", Office, Token);

        run.AssertReported(Cnpj, "Sem movimento no período selecionado.");
    }
}
