-- Stand-in for the Nasajon accounting database: just the objects and columns that
-- NasajonConnector reads, with a small sample (company CNPJ 22333444000155, year 2024).
CREATE SCHEMA ns;
CREATE SCHEMA contabil;

CREATE TABLE ns.empresas (empresa uuid PRIMARY KEY, raizcnpj varchar(8), ordemcnpj varchar(6));
CREATE TABLE ns.estabelecimentos (estabelecimento uuid PRIMARY KEY, empresa uuid);
CREATE TABLE contabil.vwcontas (empresa uuid, conta uuid, contaanual uuid, codigo varchar, reduzido varchar, nome varchar,
    natconta integer, natsaldo integer, contamae uuid, ano integer);
CREATE TABLE contabil.classificacaocontas (empresa uuid, conta uuid, clacon integer, ano integer);
CREATE TABLE contabil.lancamentos (estabelecimento uuid, data date, numero integer, ordem integer, historico varchar,
    centrodecusto uuid, valor numeric(15,2), contadebito uuid, contacredito uuid, tipo integer);
CREATE TABLE contabil.vwcentrodecusto (centrodecustoanual uuid, codigo varchar, nome varchar, empresa uuid, ano integer);

-- Debits and credits of the company's analytic accounts: mes = 0 before p_inicio, else the
-- month of each posting up to p_fim. The last argument, null where the connector calls it, is
-- not read. The cc function counts postings with a cost center, per center; the semcc one those
-- without.
CREATE FUNCTION contabil.calcular_saldo_contacontabil_cc_analiticas_empresa(p_empresa uuid, p_inicio date, p_fim date, p_analiticas boolean, p_extra uuid)
RETURNS SETOF record LANGUAGE sql STABLE AS $$
    SELECT c.codigo, cc.codigo, EXTRACT(YEAR FROM l.data)::integer,
           CASE WHEN l.data < p_inicio THEN 0 ELSE EXTRACT(MONTH FROM l.data)::integer END,
           SUM(CASE WHEN c.contaanual = l.contadebito THEN l.valor ELSE 0 END),
           SUM(CASE WHEN c.contaanual = l.contacredito THEN l.valor ELSE 0 END),
           c.contamae
    FROM contabil.lancamentos l
    JOIN ns.estabelecimentos e ON e.estabelecimento = l.estabelecimento
    JOIN contabil.vwcontas c ON c.contaanual IN (l.contadebito, l.contacredito)
    JOIN contabil.vwcentrodecusto cc ON cc.centrodecustoanual = l.centrodecusto
    WHERE e.empresa = p_empresa AND l.data <= p_fim AND l.tipo <> 2
    GROUP BY 1, 2, 3, 4, 7
$$;

CREATE FUNCTION contabil.calcular_saldo_contacontabil_semcc_analiticas_empresa(p_empresa uuid, p_inicio date, p_fim date, p_analiticas boolean, p_extra uuid)
RETURNS SETOF record LANGUAGE sql STABLE AS $$
    SELECT c.codigo, EXTRACT(YEAR FROM l.data)::integer,
           CASE WHEN l.data < p_inicio THEN 0 ELSE EXTRACT(MONTH FROM l.data)::integer END,
           SUM(CASE WHEN c.contaanual = l.contadebito THEN l.valor ELSE 0 END),
           SUM(CASE WHEN c.contaanual = l.contacredito THEN l.valor ELSE 0 END),
           c.contamae
    FROM contabil.lancamentos l
    JOIN ns.estabelecimentos e ON e.estabelecimento = l.estabelecimento
    JOIN contabil.vwcontas c ON c.contaanual IN (l.contadebito, l.contacredito)
    WHERE e.empresa = p_empresa AND l.data <= p_fim AND l.tipo <> 2 AND l.centrodecusto IS NULL
    GROUP BY 1, 2, 3, 6
$$;

INSERT INTO ns.empresas VALUES ('00000000-0000-0000-0000-0000000000e1', '22333444', '000155');
INSERT INTO ns.estabelecimentos VALUES ('00000000-0000-0000-0000-0000000000f1', '00000000-0000-0000-0000-0000000000e1');

-- conta a..N, contaanual b..N; groups 1, 3 and 4 hold the leaf accounts.
INSERT INTO contabil.vwcontas VALUES
    ('00000000-0000-0000-0000-0000000000e1', 'a0000000-0000-0000-0000-000000000001', 'b0000000-0000-0000-0000-000000000001', '1', '1', 'Ativo', 1, 1, NULL, 2024),
    ('00000000-0000-0000-0000-0000000000e1', 'a0000000-0000-0000-0000-000000000002', 'b0000000-0000-0000-0000-000000000002', '1.1.01', '10', 'Caixa', 1, 1, 'a0000000-0000-0000-0000-000000000001', 2024),
    ('00000000-0000-0000-0000-0000000000e1', 'a0000000-0000-0000-0000-000000000003', 'b0000000-0000-0000-0000-000000000003', '1.1.02', '11', 'Bancos', 1, 1, 'a0000000-0000-0000-0000-000000000001', 2024),
    ('00000000-0000-0000-0000-0000000000e1', 'a0000000-0000-0000-0000-000000000004', 'b0000000-0000-0000-0000-000000000004', '3', '3', 'Receitas', 2, 2, NULL, 2024),
    ('00000000-0000-0000-0000-0000000000e1', 'a0000000-0000-0000-0000-000000000005', 'b0000000-0000-0000-0000-000000000005', '3.1.01', '30', 'Vendas', 2, 2, 'a0000000-0000-0000-0000-000000000004', 2024),
    ('00000000-0000-0000-0000-0000000000e1', 'a0000000-0000-0000-0000-000000000006', 'b0000000-0000-0000-0000-000000000006', '4', '4', 'Despesas', 1, 1, NULL, 2024),
    ('00000000-0000-0000-0000-0000000000e1', 'a0000000-0000-0000-0000-000000000007', 'b0000000-0000-0000-0000-000000000007', '4.1.01', '40', 'Aluguel', 1, 1, 'a0000000-0000-0000-0000-000000000006', 2024);

INSERT INTO contabil.classificacaocontas VALUES
    ('00000000-0000-0000-0000-0000000000e1', 'b0000000-0000-0000-0000-000000000001', 1, 2024),
    ('00000000-0000-0000-0000-0000000000e1', 'b0000000-0000-0000-0000-000000000004', 3, 2024),
    ('00000000-0000-0000-0000-0000000000e1', 'b0000000-0000-0000-0000-000000000006', 4, 2024);

INSERT INTO contabil.vwcentrodecusto VALUES ('c0000000-0000-0000-0000-000000000001', '01', 'Administrativo', '00000000-0000-0000-0000-0000000000e1', 2024);

-- Bancos has a balance but no posting in February; Caixa and Vendas none in March.
INSERT INTO contabil.lancamentos VALUES
    ('00000000-0000-0000-0000-0000000000f1', '2024-01-05', 1, 1, 'Venda a vista', NULL, 1000, 'b0000000-0000-0000-0000-000000000002', 'b0000000-0000-0000-0000-000000000005', 0),
    ('00000000-0000-0000-0000-0000000000f1', '2024-01-20', 2, 1, 'Deposito bancario', NULL, 400, 'b0000000-0000-0000-0000-000000000003', 'b0000000-0000-0000-0000-000000000002', 0),
    ('00000000-0000-0000-0000-0000000000f1', '2024-02-10', 3, 1, 'Aluguel de fevereiro', 'c0000000-0000-0000-0000-000000000001', 300, 'b0000000-0000-0000-0000-000000000007', 'b0000000-0000-0000-0000-000000000002', 0),
    ('00000000-0000-0000-0000-0000000000f1', '2024-02-15', 4, 1, 'Venda a vista', NULL, 500, 'b0000000-0000-0000-0000-000000000002', 'b0000000-0000-0000-0000-000000000005', 0),
    ('00000000-0000-0000-0000-0000000000f1', '2024-03-10', 5, 1, 'Aluguel de marco', NULL, 300, 'b0000000-0000-0000-0000-000000000007', 'b0000000-0000-0000-0000-000000000003', 0);
