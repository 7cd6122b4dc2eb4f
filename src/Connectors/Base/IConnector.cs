/*
 * Declares what a connector offers: ledger entries fetched asynchronously, plus tax data and cost
 * center names read synchronously for a company given by cnpj and connection string.
 */
using BranoNor.IntegrationAgent.Console.Dto;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading.Tasks;

namespace BranoNor.IntegrationAgent.Console.Connectors.Base
{
    public interface IConnector
    {
        Task<List<LedgerDto>> GetLedgerFromCompany(GetLedgerDto input);
        List<TaxApurationDto> GetTaxFromCompany(string cnpj, string connectionStr, DateTime from, DateTime to, BackgroundWorker worker);
        List<string> GetCostCenters(string cnpj, string connectionStr);
    }
}
