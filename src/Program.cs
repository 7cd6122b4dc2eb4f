/*
 * Starts the console app whose only command, integrar, runs IntegrarCommand.
 */
using BranoNor.IntegrationAgent.Console.Commands;
using Spectre.Console.Cli;

var app = new CommandApp();
app.Configure(config => config.AddCommand<IntegrarCommand>("integrar"));
return await app.RunAsync(args);
