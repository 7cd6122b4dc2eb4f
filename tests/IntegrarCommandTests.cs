using Xunit;
using static BranoNor.IntegrationAgent.Console.Tests.Agent;

namespace BranoNor.IntegrationAgent.Console.Tests;

/// <summary>The command's pipeline with the test connector (vendor 0), and its own checks.</summary>
public class IntegrarCommandTests
{
    [Fact]
    public void Help_lists_the_arguments_and_options()
    {
        var run = Integrate(1, "integrar", "--help");

        Assert.Equal(0, run.ExitCode);
        Assert.Contains("<connectionString>", run.Output);
        Assert.Contains("--zeros-a-direita", run.Output);
    }

    [Fact]
    public void Test_connector_uploads_one_entry_per_month_and_notifies()
    {
        // The period 2024-01-15 to 2024-03-10 touches three months, so three entries are expected,
        // each dated the first of its month.
        var run = Integrate(1, "integrar", "12.345.678/0001-95", "x", "2024-01-15", "2024-03-10", "0", Office, Token);

        Assert.Equal(0, run.ExitCode);
        Assert.Equal(["2024-01-01", "2024-02-01", "2024-03-01"], run.Entries.Select(a => a.Date.ToString("yyyy-MM-dd")));
    }

    [Theory]
    [InlineData("12.345.678/0001-95", "2", Token, "Sistema para integração escolhido é inválido.")]
    [InlineData("12.345.678/0001-95", "0", "wrong-token", "Erro ao Autenticar: 1001 - Token ou CNPJ do escritório inválido.")]
    [InlineData("99.999.999/0001-99", "0", Token, "Empresa com o CNPJ 99.999.999/0001-99 não encontrada no BranoNor")]
    public void Refuses_before_the_pipeline_with_its_message(string cnpj, string vendor, string token, string message)
    {
        // Null Entries and empty Errors mean the run neither uploaded nor logged an error, unlike
        // the GetLedger case at the end of this class.
        var run = Integrate(1, "integrar", cnpj, "x", "2024-01-01", "2024-01-31", vendor, Office, token);

        Assert.NotEqual(0, run.ExitCode);
        Assert.Contains(message, run.Output);
        Assert.Null(run.Entries);
        Assert.Empty(run.Errors);
    }

    [Fact]
    public void From_after_To_is_refused_before_any_call()
    {
        // Nothing listens on port 9: a sign-in attempt would end in the connectivity message.
        var run = Start(1, "http://127.0.0.1:9", "integrar", "12.345.678/0001-95", "x", "2024-03-01", "2024-01-31", "0", Office, Token);

        Assert.NotEqual(0, run.ExitCode);
        Assert.Contains("Data de ínicio da integração deve ser maior que a data de fim.", run.Output);
    }

    [Fact]
    public void Notify_answered_without_a_true_result_fails_the_run()
    {
        var run = Integrate(5, "integrar", "66.777.888/0001-99", "x", "2024-01-01", "2024-01-31", "0", Office, Token);

        Assert.NotEqual(0, run.ExitCode);
    }

    [Fact]
    public void Company_without_account_plan_is_refused_and_reported_as_GetLedger()
    {
        var run = Integrate(4, "integrar", "55.666.777/0001-88", "x", "2024-01-01", "2024-01-31", "0", Office, Token);

        // Beyond the message, this requires exactly one GetLedger error logged for this CNPJ.
        run.AssertReported("55.666.777/0001-88", "Empresa não tem plano de contas configurado, altere o cadastro da empresa.");
        Assert.Null(run.Entries);
    }
}
