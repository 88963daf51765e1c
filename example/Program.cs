// The host's part, no more: loads the plug-in as the host program does and runs one operation.
// example.exe OPERACAO [URL ARQUIVO [CERTIFICADO.pfx SENHA]]
using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

/// <summary>
/// Runs one plug-in call per process. The exit code is 0 after the call returns and 2 for a wrong
/// argument count or an unknown operation.
/// </summary>
static class Program
{
    const string USO = "uso: example.exe urls|enviar|enviar-sincrono|consultar-lote|consultar-rps|consultar-nfse|cancelar [URL ARQUIVO [CERTIFICADO.pfx SENHA]]";

    /// <summary>
    /// Reads a request file with XmlSerializer, taking the ABRASF namespace as the default, so the
    /// root and its children must be in that namespace. The stream is closed once the object is
    /// read.
    /// </summary>
    static T Le<T>(string arquivo)
    {
        using (var leitor = File.OpenRead(arquivo))
            return (T)new XmlSerializer(typeof(T), "http://www.abrasf.org.br/nfse.xsd").Deserialize(leitor);
    }

    static int Main(string[] args)
    {
        // One argument is the operation alone, three add the URL and the file, and five add the
        // .pfx path and its password.
        if (args.Length != 1 && args.Length != 3 && args.Length != 5)
        {
            Console.Error.WriteLine(USO);
            return 2;
        }
        var pasta = Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location);
        // Assembly.CreateInstance returns null when the type is missing, so a wrong type name
        // shows up only at the first call on plugin.
        var plugin = (IPluginSolucao)Assembly.LoadFrom(Path.Combine(pasta, "plugin_arrecadanet.dll")).CreateInstance("plugins.plugin_arrecadanet");
        // With fewer than five arguments the plug-in receives a null certificate.
        var certificado = args.Length == 5 ? new X509Certificate2(args[3], args[4]) : null;
        string url = args.Length > 1 ? args[1] : null, arquivo = args.Length > 2 ? args[2] : null, resposta = null;
        switch (args[0])
        {
            case "urls":
                string homologacao = null;
                plugin.RetornaURLs(ref resposta, ref homologacao);
                resposta = "producao: " + resposta + Environment.NewLine + "homologacao: " + homologacao;
                break;
            case "enviar": plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, ref resposta); break;
            // Passes 3 as tentativas and 1000 as intervalo.
            case "enviar-sincrono": plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(arquivo), url, certificado, 3, 1000, ref resposta); break;
            case "consultar-lote": plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(arquivo), url, certificado, ref resposta); break;
            case "consultar-rps": plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(arquivo), url, certificado, ref resposta); break;
            case "consultar-nfse": plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(arquivo), url, certificado, ref resposta); break;
            case "cancelar": plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(arquivo), url, certificado, ref resposta); break;
            default:
                Console.Error.WriteLine(USO);
                return 2;
        }
        // Prints whatever the plug-in left in resposta, or an empty line if it left null.
        Console.WriteLine(resposta);
        return 0;
    }
}
