/*
 * Checks the plug-in from outside, with no server and no certificate. RetornaURLs and the three
 * operations the municipal service lacks are called through IPluginSolucao, and the two public
 * request converters are called directly. xUnit builds a new PluginTests for each test, so every
 * test gets its own plugin.
 */
using System.Xml;
using nfsecomum;
using nfsetipos;
using Xunit;

public class PluginTests
{
    readonly IPluginSolucao plugin = new plugins.plugin_arrecadanet();

    /// <summary>
    /// Sets the choice enum as well as Item, because that enum, not the value, decides whether Item
    /// is written as Cnpj or as Cpf.
    /// </summary>
    static tcCpfCnpj Cnpj(string numero)
    {
        return new tcCpfCnpj { Item = numero, ItemElementName = ItemChoiceType.Cnpj };
    }

    /// <summary>
    /// Production must be an https WSDL address, and homologation must be the literal text "Não
    /// Possui", not null.
    /// </summary>
    [Fact]
    public void RetornaURLs_DaEnderecoDeProducaoESemHomologacao()
    {
        string producao = null, homologacao = null;
        plugin.RetornaURLs(ref producao, ref homologacao);
        Assert.StartsWith("https://", producao);
        Assert.EndsWith("?wsdl", producao);
        Assert.Equal("Não Possui", homologacao);
    }

    [Fact]
    public void EnvioSincronoConsultaPorFaixaECancelamento_RespondemNaoImplementada()
    {
        string sincrono = null, faixa = null, cancelamento = null;
        // Each of these calls must answer with the ABRASF not-implemented XML for its own
        // operation, even with an empty envelope and no certificate.
        plugin.BeltaroEnviarLoteRpsSincrono(new BeltaroEnviarLoteRpsEnvio(), "http://127.0.0.1:1/", null, 3, 1000, ref sincrono);
        plugin.BeltaroConsultarNfse(new BeltaroConsultarNfseEnvio(), "http://127.0.0.1:1/", null, ref faixa);
        plugin.BeltaroCancelarNfse(new BeltaroCancelarNfseEnvio(), "http://127.0.0.1:1/", null, ref cancelamento);
        foreach (var (resposta, operacao) in new[] { (sincrono, "EnviarLoteRpsSincrono"), (faixa, "ConsultarNfseFaixa"), (cancelamento, "CancelarNfse") })
        {
            var doc = new XmlDocument();
            doc.LoadXml(resposta);
            Assert.Equal(operacao + "Resposta", doc.DocumentElement.LocalName);
            Assert.Equal("http://www.abrasf.org.br/nfse.xsd", doc.DocumentElement.NamespaceURI);
            // The indexers return null for a missing child, so a reply without
            // ListaMensagemRetorno/MensagemRetorno/Mensagem fails here with an exception.
            Assert.Contains(operacao, doc.DocumentElement["ListaMensagemRetorno"]["MensagemRetorno"]["Mensagem"].InnerText);
        }
    }

    [Fact]
    public void ConverteConsultarNfseEnvio_UsaOPrimeiroNumeroDaFaixa()
    {
        var envio = new ConsultarNfseFaixaEnvio
        {
            Prestador = new tcIdentificacaoPrestador { CpfCnpj = Cnpj("11222333000181"), InscricaoMunicipal = "12345" },
            Faixa = new tcFaixaNfse { NumeroNfseInicial = "000042" },
        };
        var convertido = new plugins.plugin_arrecadanet().ConverteConsultarNfseEnvio(envio);
        Assert.Equal("11222333000181", convertido.Prestador.Cnpj);
        Assert.Equal("12345", convertido.Prestador.InscricaoMunicipal);
        // Leading zeros are dropped: "000042" gives 42.
        Assert.Equal(42L, convertido.NumeroNfse);
    }

    [Fact]
    public void ConverteCancelarNfseEnvio_CopiaOPedido()
    {
        var envio = new CancelarNfseEnvio
        {
            Pedido = new tcPedidoCancelamento
            {
                InfPedidoCancelamento = new tcInfPedidoCancelamento
                {
                    Id = "C1",
                    CodigoCancelamento = 2,
                    IdentificacaoNfse = new tcIdentificacaoNfse { Numero = "7", CpfCnpj = Cnpj("11222333000181"), InscricaoMunicipal = "12345", CodigoMunicipio = 1709500 },
                },
            },
        };
        // Only the converted InfPedidoCancelamento is read. Id becomes id, sbyte 2 becomes "2",
        // and the CNPJ moves from the choice to a flat Cnpj.
        var pedido = new plugins.plugin_arrecadanet().ConverteCancelarNfseEnvio(envio).Pedido.InfPedidoCancelamento;
        Assert.Equal("C1", pedido.id);
        Assert.Equal("2", pedido.CodigoCancelamento);
        Assert.Equal("7", pedido.IdentificacaoNfse.Numero);
        Assert.Equal("11222333000181", pedido.IdentificacaoNfse.Cnpj);
        Assert.Equal("12345", pedido.IdentificacaoNfse.InscricaoMunicipal);
        Assert.Equal(1709500, pedido.IdentificacaoNfse.CodigoMunicipio);
    }
}
