/*
 * Passes the caller's NFS-e requests to a SOAP proxy, IssService, and hands the service's replies
 * back as XML strings, for the operations of nfsecomum.IPluginSolucao. Each implemented operation
 * follows the same path: it converts the caller's envelope with a Converte* method, serializes it
 * with XmlSerializer into UTF-8 text, and logs it. It then reads that text back into the typed
 * object, calls the service, and serializes the typed reply into the ref resposta argument. Only
 * the batch send signs the XML and changes the process-wide ServicePointManager settings, which
 * stay in effect for later calls. The two queries rewrite the reply's namespaces, and the
 * synchronous send, range query and cancellation return a not-implemented message.
 */
using System;
using System.IO;
using System.Xml;
using System.Text;
using System.Net;
using System.Xml.Serialization;
using Funcoes;
using nfse_arrecadanet;
using nfsecomum;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace plugins
{
    public partial class plugin_arrecadanet : nfsecomum.IPluginSolucao
    {
        /// <summary>
        /// Prefixed to the log line each operation writes on entry.
        /// </summary>
        const string VERSAO = "v1.0.0 07/11/2014";
        private string protocolo;
        internal const string NAMESPACE = "http://ws.megasoftarrecadanet.com.br/iss";
        const string CABECALHO = "<cabecalho versao=\"1.00\"><versaoDados>1</versaoDados></cabecalho>";

        /// <summary>
        /// Fills both ref arguments; the homologation slot gets a text message rather than a URL.
        /// </summary>
        public void RetornaURLs(ref string producao, ref string homologacao)
        {
            producao = "https://gurupi.megasoftarrecadanet.com.br/gurupi/ws/issSOAP?wsdl";
            homologacao = "Não Possui";
        }

        /// <summary>
        /// Logs the server certificate's name and accepts the connection only when there are no SSL
        /// policy errors, so a chain or name mismatch rejects it.
        /// </summary>
        static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors sslPolicyErrors)
        {
          Log.WriteLine("Validando certificado: "+certificate.GetName() );
          return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Signs only when a certificate is given; with null the batch goes out unsigned.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_arrecadanet BeltaroEnviarLoteRps " + VERSAO);
            var parametro = ConverteEnviarLoteRpsEnvio(envio.EnviarLoteRpsEnvio, envio.ComplementoLote);

            // Cria envelope XML 
            Stream stm = new MemoryStream(512000);
            XmlSerializer ser = new XmlSerializer(typeof(EnviarLoteRpsEnvio));
            ser.Serialize(stm, parametro);
            stm.Seek(0, SeekOrigin.Begin);
            // The 512000 passed to MemoryStream is only its starting capacity; Length is the count
            // of bytes actually written, so the buffer holds exactly the serialized document.
            byte[] buf = new byte[stm.Length];
            stm.Read(buf, 0, (int)stm.Length);

            string xmlEnvio = System.Text.Encoding.UTF8.GetString(buf);
            Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

            // Rewrites the serializer's declaration to name utf-8 explicitly; if the declaration
            // text differs at all, Replace leaves it unchanged.
            xmlEnvio = xmlEnvio.Replace("<?xml version=\"1.0\"?>", "<?xml version=\"1.0\"  encoding=\"utf-8\"?>");
            // Strips the xsi/xsd namespace declarations, in either order, from the root element so
            // the signed document carries only the element's own content.
            xmlEnvio = xmlEnvio.Replace(" xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "").Replace(" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "");


            // Assina arquivo
            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlEnvio);

            if (certificado != null)
            {

                Log.WriteLine("certificado versao:" + certificado.Version);
                Log.WriteLine("certificado expira:" + certificado.GetExpirationDateString());
                // Passes "LoteRps" as the element to sign; doc goes by ref, which is why OuterXml
                // is read from doc afterwards rather than reusing xmlEnvio.
                AssinadorXml.AssinaXML(certificado, "LoteRps", null, null, ref doc);
            }

            xmlEnvio = doc.OuterXml;
            Log.WriteLine("ENVIO assinado ! \r\n" + xmlEnvio);
            
            //Envia requisicao
            stm = new MemoryStream(512000);
            // Reads the signed text back into the proxy type, because the service call takes the
            // typed object, not a string.
            buf = System.Text.Encoding.UTF8.GetBytes(xmlEnvio);
            stm.Write(buf, 0, buf.Length);
            stm.Seek(0, SeekOrigin.Begin);
            var ser2 = new XmlSerializer(typeof(EnviarLoteRpsEnvio));
            parametro = (EnviarLoteRpsEnvio)ser2.Deserialize( stm );
            

            IssService l_WS = new nfse_arrecadanet.IssService();
            l_WS.Url = url;

            // These ServicePointManager settings are process-wide, so they also apply to the query
            // methods and to any other HTTP traffic that runs after this call.
            ServicePointManager.Expect100Continue = false;
            // Allows TLS 1.2, 1.1 and 1.0 for the handshake.
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12 | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls;



            if (url.StartsWith("https"))
            {
                ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(ValidaCertificado);
                l_WS.ClientCertificates.Add(certificado);
            }

            //Recebe resposta
            var returnado = l_WS.RecepcionarLoteRps(parametro);

            // The reply is serialized as is; unlike the queries, its namespaces are not rewritten.
            stm = new MemoryStream(512000);
            ser = new XmlSerializer(typeof(EnviarLoteRpsResposta));
            ser.Serialize(stm, returnado);
            stm.Seek(0, SeekOrigin.Begin);
            buf = new byte[stm.Length];
            stm.Read(buf, 0, (int)stm.Length);
            string xmlResposta = System.Text.Encoding.UTF8.GetString(buf);

            Log.WriteLine("RESPOSTA\r\n" + xmlResposta);
            resposta = xmlResposta;
        }

        /// <summary>
        /// Answers with the not-implemented message: the municipal service has no synchronous
        /// reception.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio, string url, X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {
            Log.WriteLine("plugin_arrecadanet BeltaroEnviarLoteRpsSincrono " + VERSAO);
            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// Sends the converted query without signing it, then returns the reply with its namespaces
        /// rewritten and a fixed Situacao element added.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_arrecadanet BeltaroConsultarLoteRps " + VERSAO);
            var parametro = ConverteConsultarLoteRpsEnvio(envio.ConsultarLoteRpsEnvio);
            Stream stm = new MemoryStream(512000);
            var ser = new XmlSerializer(typeof(ConsultarLoteRpsEnvio));
            ser.Serialize(stm, parametro);
            stm.Seek(0, SeekOrigin.Begin);
            byte[] buf = new byte[stm.Length];
            stm.Read(buf, 0, (int)stm.Length);
            string xmlEnvio = System.Text.Encoding.UTF8.GetString(buf);
            Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlEnvio);

            // Same round trip as the batch send: the text is read back into the typed request that
            // the proxy call needs.
            stm = new MemoryStream(512000);
            buf = System.Text.Encoding.UTF8.GetBytes(xmlEnvio);
            stm.Write(buf, 0, buf.Length);
            stm.Seek(0, SeekOrigin.Begin);
            var ser2 = new XmlSerializer(typeof(ConsultarLoteRpsEnvio));
            parametro = (ConsultarLoteRpsEnvio)ser2.Deserialize(stm);

            IssService l_WS = new nfse_arrecadanet.IssService();
            l_WS.Url = url;

            // No validation callback is set here; whatever callback an earlier batch send
            // installed on ServicePointManager stays in effect.
            if (url.StartsWith("https"))
            {
                l_WS.ClientCertificates.Add(certificado);
            }

            var returnado = l_WS.ConsultarLoteRps(parametro);

            stm = new MemoryStream(512000);
            ser = new XmlSerializer(typeof(ConsultarLoteRpsResposta));
            ser.Serialize(stm, returnado);
            stm.Seek(0, SeekOrigin.Begin);
            buf = new byte[stm.Length];
            stm.Read(buf, 0, (int)stm.Length);
            string xmlResposta = System.Text.Encoding.UTF8.GetString(buf);

            // Swaps the serializer's xsi/xsd declarations, in either order, for the ABRASF default
            // namespace so the caller parses the reply in the namespace it expects.
            xmlResposta = xmlResposta.Replace(" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "").Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "xmlns=\"http://www.abrasf.org.br/nfse.xsd\"");
            Log.WriteLine("RESPOSTA\r\n" + xmlResposta);
            // Inserts a fixed Situacao element as the root's first child, right after the root's
            // start tag.
            resposta = xmlResposta.Insert(xmlResposta.IndexOf('>', xmlResposta.IndexOf("<ConsultarLoteRpsResposta")) + 1, "<Situacao>4</Situacao>\r\n");
            
        }

        /// <summary>
        /// Same unsigned path as the batch query, using ConsultarNfsePorRps and the reply type
        /// ConsultarNfseRpsResposta, but with no inserted element.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_arrecadanet BeltaroConsultarNfseRps " + VERSAO);

            var parametro = ConverteConsultarNfseRpsEnvio(envio.ConsultarNfseRpsEnvio);
            Stream stm = new MemoryStream(512000);
            var ser = new XmlSerializer(typeof(ConsultarNfseRpsEnvio));
            ser.Serialize(stm, parametro);
            stm.Seek(0, SeekOrigin.Begin);
            byte[] buf = new byte[stm.Length];
            stm.Read(buf, 0, (int)stm.Length);
            string xmlEnvio = System.Text.Encoding.UTF8.GetString(buf);
            Log.WriteLine("ENVIO convertido\r\n" + xmlEnvio);

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xmlEnvio);

            stm = new MemoryStream(512000);
            buf = System.Text.Encoding.UTF8.GetBytes(xmlEnvio);
            stm.Write(buf, 0, buf.Length);
            stm.Seek(0, SeekOrigin.Begin);
            var ser2 = new XmlSerializer(typeof(ConsultarNfseRpsEnvio));
            parametro = (ConsultarNfseRpsEnvio)ser2.Deserialize(stm);

            IssService l_WS = new nfse_arrecadanet.IssService();
            l_WS.Url = url;

            if (url.StartsWith("https"))
            {
                l_WS.ClientCertificates.Add(certificado);
            }

            var returnado = l_WS.ConsultarNfsePorRps(parametro);

            stm = new MemoryStream(512000);
            ser = new XmlSerializer(typeof(ConsultarNfseRpsResposta));
            ser.Serialize(stm, returnado);
            stm.Seek(0, SeekOrigin.Begin);
            buf = new byte[stm.Length];
            stm.Read(buf, 0, (int)stm.Length);
            string xmlResposta = System.Text.Encoding.UTF8.GetString(buf);

            xmlResposta = xmlResposta.Replace(" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "").Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\"", "xmlns=\"http://www.abrasf.org.br/nfse.xsd\"");
            Log.WriteLine("RESPOSTA\r\n" + xmlResposta);
            resposta = xmlResposta;
        }

        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_arrecadanet BeltaroConsultarNfse " + VERSAO);
            // Reports the operation as ConsultarNfseFaixa, not ConsultarNfse.
            resposta = Rotinas.OperacaoNaoImplementada("ConsultarNfseFaixa");
        }

        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio, string url, X509Certificate2 certificado, ref string resposta)
        {
            Log.WriteLine("plugin_arrecadanet BeltaroCancelarNfse " + VERSAO);
            // Answers with the not-implemented message and does not contact the service.
            resposta = Rotinas.OperacaoNaoImplementada("CancelarNfse");
        }

    }
}
