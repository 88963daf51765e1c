/*
 * Tests that send ABRASF example documents through the plugin to a ServidorIss started in-process
 * on a loopback port, then check both the parsed replies and what the server stored. Every test
 * reads its input from the example folder next to the test binaries. Send tests take the protocol
 * from the reply and look the stored lot up in servidor.Lotes by that protocol. xUnit builds a new
 * instance for each test, so each test gets its own server, which Dispose stops.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using issserver;
using nfsecomum;
using nfsetipos;
using Xunit;

public class ServicoTests : IDisposable
{
    const string ABRASF = "http://www.abrasf.org.br/nfse.xsd";
    /// <summary>
    /// The plugin under test; every call goes through it rather than straight to the server.
    /// </summary>
    readonly IPluginSolucao plugin = new plugins.plugin_arrecadanet();
    readonly ServidorIss servidor;
    readonly string url;

    public ServicoTests()
    {
        // Binding port 0 makes the OS choose a free port, which is read back and released so the
        // server can bind it.
        var livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        var porta = ((IPEndPoint)livre.LocalEndpoint).Port;
        livre.Stop();
        servidor = new ServidorIss("http://127.0.0.1:" + porta + "/");
        servidor.Inicia();
        url = "http://127.0.0.1:" + porta + "/gurupi/ws/issSOAP?wsdl";
    }

    public void Dispose()
    {
        servidor.Para();
    }

    /// <summary>
    /// Passing ABRASF as the default namespace lets root elements in that namespace deserialize
    /// into types that carry no namespace of their own.
    /// </summary>
    static T Le<T>(string arquivo)
    {
        using (var leitor = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example", arquivo)))
            return (T)new XmlSerializer(typeof(T), ABRASF).Deserialize(leitor);
    }

    static X509Certificate2 Certificado()
    {
        return new X509Certificate2(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example", "certificado.pfx"), "1234");
    }

    static XmlElement Xml(string texto)
    {
        var doc = new XmlDocument();
        doc.LoadXml(texto);
        return doc.DocumentElement;
    }

    /// <summary>
    /// The plugin fills resposta through the ref parameter, and the protocol is the unprefixed
    /// Protocolo child of the reply's root.
    /// </summary>
    string Envia(BeltaroEnviarLoteRpsEnvio envio, X509Certificate2 certificado)
    {
        string resposta = null;
        plugin.BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
        return Xml(resposta)["Protocolo"].InnerText;
    }

    [Theory]
    [InlineData("pt-BR")]
    [InlineData("en-US")]
    public void EnviarLote_AssinaConverteEDevolveProtocolo(string cultura)
    {
        // Running under both pt-BR and en-US shows that the stored amounts come out the same
        // whatever the thread's decimal separator.
        Thread.CurrentThread.CurrentCulture = new CultureInfo(cultura);
        var envio = Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
        // A hyphenated CEP on the second RPS must arrive as the integer 1310100, with the hyphen
        // and leading zero dropped.
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Tomador.Endereco.Cep = "01310-100";
        var protocolo = Envia(envio, Certificado());

        var recebido = servidor.Lotes[protocolo];
        Assert.Equal("Signature", recebido.Signature.LocalName);
        Assert.NotEmpty(recebido.Signature["SignatureValue"].InnerText);
        // The sent type nests the data under InfDeclaracaoPrestacaoServico, but the server stores
        // it under InfRps, so the lot was converted on the way.
        var rps = recebido.LoteRps.ListaRps[0].InfRps;
        Assert.Equal(850.00m, rps.Servico.Valores.BaseCalculo);
        Assert.Equal(0.05m, rps.Servico.Valores.Aliquota);
        Assert.Equal(846.00m, rps.Servico.Valores.ValorLiquidoNfse);
        Assert.Equal(1, rps.NaturezaOperacao);
        Assert.Equal(1310100, recebido.LoteRps.ListaRps[1].InfRps.Tomador.Endereco.Cep);
    }

    [Theory]
    [InlineData(2, 3)]
    [InlineData(5, 4)]
    [InlineData(6, 5)]
    [InlineData(7, 6)]
    [InlineData(0, 0)]
    public void NaturezaOperacao_SegueAExigibilidadeEDa2ForaDoMunicipioDoPrestador(sbyte exigibilidade, sbyte natureza)
    {
        // Every RPS in the lot gets the same exigibility, so any difference between the two
        // results comes from the RPS itself.
        var envio = Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
        foreach (var rps in envio.EnviarLoteRpsEnvio.LoteRps.ListaRps)
            rps.InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = exigibilidade;

        var lista = servidor.Lotes[Envia(envio, Certificado())].LoteRps.ListaRps;
        Assert.Equal(natureza, lista[0].InfRps.NaturezaOperacao);
        // The second example RPS expects 2 whatever the exigibility, for example 5 still gives 2
        // here while the first RPS gives 4.
        Assert.Equal(2, lista[1].InfRps.NaturezaOperacao);
    }

    [Fact]
    public void EnviarSemCertificado_SaiSemAssinatura()
    {
        // A null certificate still sends the lot, but the stored Signature is null.
        var protocolo = Envia(Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml"), null);
        Assert.Null(servidor.Lotes[protocolo].Signature);
    }

    /// <summary>
    /// Shared checks: every lot query reply must be in the ABRASF namespace, with Situacao as its
    /// first child holding 4.
    /// </summary>
    XmlElement ConsultaLote(string protocolo)
    {
        var envio = Le<BeltaroConsultarLoteRpsEnvio>("consultar-lote.xml");
        envio.ConsultarLoteRpsEnvio.Protocolo = protocolo;
        string resposta = null;
        plugin.BeltaroConsultarLoteRps(envio, url, null, ref resposta);
        var raiz = Xml(resposta);
        Assert.Equal(ABRASF, raiz.NamespaceURI);
        Assert.Equal("Situacao", raiz.FirstChild.LocalName);
        Assert.Equal("4", raiz.FirstChild.InnerText);
        return raiz;
    }

    [Fact]
    public void ConsultarLote_ListaAsNfseDoLoteComSituacaoPrimeiro()
    {
        var raiz = ConsultaLote(Envia(Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml"), Certificado()));
        var rps = raiz.GetElementsByTagName("IdentificacaoRps", ABRASF).Cast<XmlElement>().Select(e => e["Numero", ABRASF].InnerText);
        Assert.Equal(new[] { "1", "2" }, rps);
    }

    [Fact]
    public void ConsultarLote_ProtocoloDesconhecidoTrazAMensagemDoServico()
    {
        // Protocol 0 matches no lot sent, yet the reply still passes the Situacao checks and also
        // carries code E86.
        var raiz = ConsultaLote("0");
        Assert.Equal("E86", raiz["ListaMensagemRetorno", ABRASF]["MensagemRetorno", ABRASF]["Codigo", ABRASF].InnerText);
    }

    [Fact]
    public void ConsultarNfseRps_DevolveANfseDoRpsNoNamespaceAbrasf()
    {
        // The lot is sent first so that the query from consultar-rps.xml has a stored RPS to find.
        Envia(Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml"), Certificado());
        string resposta = null;
        plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>("consultar-rps.xml"), url, null, ref resposta);
        var raiz = Xml(resposta);
        Assert.Equal(ABRASF, raiz.NamespaceURI);
        var nfse = raiz["CompNfse", ABRASF]["Nfse", ABRASF]["InfNfse", ABRASF];
        Assert.Equal("2", nfse["IdentificacaoRps", ABRASF]["Numero", ABRASF].InnerText);
        // Cpf is searched at any depth under TomadorServico rather than by a fixed path.
        Assert.Equal("12345678909", nfse["TomadorServico", ABRASF].GetElementsByTagName("Cpf", ABRASF)[0].InnerText);
    }
}
