// Stand-in for the host program's helper library Funcoes: the log, the XML signer, the
// not-implemented reply and the NFS-e number helper that the plug-in calls.
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

namespace Funcoes
{
    public static class Log
    {
        public static void WriteLine(string texto)
        {
            Console.Error.WriteLine(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + texto);
        }
    }

    public static class AssinadorXml
    {
        /// <summary>
        /// Signs the first element named tag with the certificate's private key and puts the
        /// Signature right after it. The reference is "#" + its Id attribute, or the whole
        /// document when it has none. The plug-in passes null for the two middle arguments,
        /// which this stand-in does not use.
        /// </summary>
        public static void AssinaXML(X509Certificate2 certificado, string tag, string reservado1, string reservado2, ref XmlDocument doc)
        {
            var elemento = (XmlElement)doc.GetElementsByTagName(tag)[0];
            var id = elemento.GetAttribute("Id");
            var assinatura = new SignedXml(doc) { SigningKey = certificado.PrivateKey };
            var referencia = new Reference(id == "" ? "" : "#" + id);
            referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
            referencia.AddTransform(new XmlDsigC14NTransform());
            assinatura.AddReference(referencia);
            assinatura.KeyInfo = new KeyInfo();
            assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
            assinatura.ComputeSignature();
            elemento.ParentNode.InsertAfter(doc.ImportNode(assinatura.GetXml(), true), elemento);
        }
    }

    public static class Rotinas
    {
        /// <summary>The ABRASF reply to an operation that the municipal service does not offer.</summary>
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<" + operacao + "Resposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno>"
                + "<Codigo>E999</Codigo><Mensagem>Operação " + operacao + " não implementada para este município.</Mensagem>"
                + "</MensagemRetorno></ListaMensagemRetorno></" + operacao + "Resposta>";
        }
    }

    public static class FunGenericas
    {
        /// <summary>The municipal NFS-e number: the standard's number text read as an integer.</summary>
        public static long retornaNumeroNfse(string numero)
        {
            return Int64.Parse(numero.Trim());
        }
    }
}
