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
    readonly IPluginSolucao plugin = new plugins.plugin_arrecadanet();
    readonly ServidorIss servidor;
    readonly string url;

    public ServicoTests()
    {
        Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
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

    static T Le<T>(string arquivo)
    {
        using (var leitor = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "example", arquivo)))
            return (T)new XmlSerializer(typeof(T), "http://www.abrasf.org.br/nfse.xsd").Deserialize(leitor);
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

    string Envia(BeltaroEnviarLoteRpsEnvio envio, X509Certificate2 certificado)
    {
        string resposta = null;
        plugin.BeltaroEnviarLoteRps(envio, url, certificado, ref resposta);
        return Xml(resposta)["Protocolo"].InnerText;
    }

    [Fact]
    public void EnviarLote_AssinaConverteEDevolveProtocolo()
    {
        var protocolo = Envia(Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml"), Certificado());

        var recebido = servidor.Lotes[protocolo];
        Assert.Equal("Signature", recebido.Signature.LocalName);
        Assert.NotEmpty(recebido.Signature["SignatureValue"].InnerText);
        var rps = recebido.LoteRps.ListaRps[0].InfRps;
        Assert.Equal(850.00m, rps.Servico.Valores.BaseCalculo);
        Assert.Equal(0.05m, rps.Servico.Valores.Aliquota);
        Assert.Equal(846.00m, rps.Servico.Valores.ValorLiquidoNfse);
        Assert.Equal(1, rps.NaturezaOperacao);
    }

    [Theory]
    [InlineData(2, 3)]
    [InlineData(5, 4)]
    [InlineData(6, 5)]
    [InlineData(7, 6)]
    [InlineData(0, 0)]
    public void NaturezaOperacao_SegueAExigibilidadeEDa2ForaDoMunicipioDoPrestador(sbyte exigibilidade, sbyte natureza)
    {
        var envio = Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml");
        foreach (var rps in envio.EnviarLoteRpsEnvio.LoteRps.ListaRps)
            rps.InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = exigibilidade;

        var lista = servidor.Lotes[Envia(envio, Certificado())].LoteRps.ListaRps;
        Assert.Equal(natureza, lista[0].InfRps.NaturezaOperacao);
        Assert.Equal(2, lista[1].InfRps.NaturezaOperacao);
    }

    [Fact]
    public void EnviarSemCertificado_SaiSemAssinatura()
    {
        var protocolo = Envia(Le<BeltaroEnviarLoteRpsEnvio>("enviar.xml"), null);
        Assert.Null(servidor.Lotes[protocolo].Signature);
    }
}
