// Stand-in for the municipal ISS SOAP web service that the plug-in calls. It keeps the batches in
// memory, issues one NFS-e per RPS and answers the batch query by protocol and the NFS-e query by
// RPS, reading and writing the SOAP bodies with the plug-in's nfse_arrecadanet classes.
// Start: issserver.exe http://127.0.0.1:8080/
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml;
using System.Xml.Serialization;
using nfse_arrecadanet;

namespace issserver
{
    public class ServidorIss
    {
        const string NAMESPACE = "http://ws.megasoftarrecadanet.com.br/iss";
        const string SOAP = "http://schemas.xmlsoap.org/soap/envelope/";

        readonly HttpListener ouvinte = new HttpListener();
        /// <summary>The batches received, by protocol, as the service read them.</summary>
        public readonly Dictionary<string, EnviarLoteRpsEnvio> Lotes = new Dictionary<string, EnviarLoteRpsEnvio>();
        readonly Dictionary<string, tcCompNfse[]> notasPorLote = new Dictionary<string, tcCompNfse[]>();
        readonly Dictionary<string, tcCompNfse> notasPorRps = new Dictionary<string, tcCompNfse>();
        int ultimoProtocolo, ultimaNfse;

        public ServidorIss(string prefixo)
        {
            ouvinte.Prefixes.Add(prefixo);
        }

        static void Main(string[] args)
        {
            var prefixo = args.Length > 0 ? args[0] : "http://127.0.0.1:8080/";
            new ServidorIss(prefixo).Inicia();
            Console.WriteLine("Servico ISS (stand-in) ouvindo em " + prefixo);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Inicia()
        {
            ouvinte.Start();
            new Thread(() =>
            {
                while (true)
                {
                    HttpListenerContext contexto;
                    try { contexto = ouvinte.GetContext(); }
                    catch (Exception) { return; }
                    Atende(contexto);
                }
            }) { IsBackground = true }.Start();
        }

        public void Para()
        {
            ouvinte.Close();
        }

        void Atende(HttpListenerContext contexto)
        {
            object resposta = null;
            string falha = null;
            try
            {
                var envelope = new XmlDocument();
                envelope.Load(contexto.Request.InputStream);
                var pedido = (XmlElement)envelope.GetElementsByTagName("Body", SOAP)[0].FirstChild;
                switch (pedido.LocalName)
                {
                    case "EnviarLoteRpsEnvio": resposta = Recepciona(Le<EnviarLoteRpsEnvio>(pedido)); break;
                    case "ConsultarLoteRpsEnvio": resposta = ConsultaLote(Le<ConsultarLoteRpsEnvio>(pedido)); break;
                    case "ConsultarNfseRpsEnvio": resposta = ConsultaRps(Le<ConsultarNfseRpsEnvio>(pedido)); break;
                    default: falha = "Operacao desconhecida: " + pedido.LocalName; break;
                }
            }
            catch (Exception erro)
            {
                falha = erro.Message;
            }

            var texto = new StringBuilder();
            using (var escritor = XmlWriter.Create(texto, new XmlWriterSettings { OmitXmlDeclaration = true }))
            {
                escritor.WriteStartElement("soap", "Envelope", SOAP);
                escritor.WriteStartElement("soap", "Body", SOAP);
                if (falha == null)
                {
                    new XmlSerializer(resposta.GetType(), NAMESPACE).Serialize(escritor, resposta);
                }
                else
                {
                    escritor.WriteStartElement("soap", "Fault", SOAP);
                    escritor.WriteElementString("faultcode", "soap:Client");
                    escritor.WriteElementString("faultstring", falha);
                    escritor.WriteEndElement();
                }
                escritor.WriteEndElement();
                escritor.WriteEndElement();
            }
            var bytes = new UTF8Encoding(false).GetBytes(texto.ToString());
            contexto.Response.StatusCode = falha == null ? 200 : 500;
            contexto.Response.ContentType = "text/xml; charset=utf-8";
            contexto.Response.OutputStream.Write(bytes, 0, bytes.Length);
            contexto.Response.Close();
        }

        static T Le<T>(XmlElement elemento)
        {
            return (T)new XmlSerializer(typeof(T), NAMESPACE).Deserialize(new XmlNodeReader(elemento));
        }

        static string Chave(string cnpj, tcIdentificacaoRps rps)
        {
            return cnpj + "|" + rps.Numero + "|" + rps.Serie + "|" + rps.Tipo;
        }

        static tcMensagemRetorno[] Mensagem(string codigo, string mensagem, string correcao)
        {
            return new[] { new tcMensagemRetorno { Codigo = codigo, Mensagem = mensagem, Correcao = correcao } };
        }

        EnviarLoteRpsResposta Recepciona(EnviarLoteRpsEnvio envio)
        {
            var repetido = envio.LoteRps.ListaRps.FirstOrDefault(rps => notasPorRps.ContainsKey(Chave(rps.InfRps.Prestador.Cnpj, rps.InfRps.IdentificacaoRps)));
            if (repetido != null)
            {
                return new EnviarLoteRpsResposta
                {
                    NumeroLote = envio.LoteRps.NumeroLote,
                    ListaMensagemRetorno = Mensagem("E10", "RPS " + repetido.InfRps.IdentificacaoRps.Numero + " ja informado.", "Envie um RPS com outro numero."),
                };
            }

            var protocolo = (++ultimoProtocolo).ToString("D10");
            Lotes[protocolo] = envio;
            notasPorLote[protocolo] = envio.LoteRps.ListaRps.Select(rps => Emite(rps.InfRps)).ToArray();
            return new EnviarLoteRpsResposta { NumeroLote = envio.LoteRps.NumeroLote, DataRecebimento = DateTime.Now, Protocolo = protocolo };
        }

        tcCompNfse Emite(tcInfRps rps)
        {
            var nota = new tcCompNfse
            {
                Nfse = new tcNfse
                {
                    InfNfse = new tcInfNfse
                    {
                        Numero = (++ultimaNfse).ToString(),
                        CodigoVerificacao = Guid.NewGuid().ToString("N").Substring(0, 9).ToUpperInvariant(),
                        DataEmissao = DateTime.Now,
                        IdentificacaoRps = rps.IdentificacaoRps,
                        DataEmissaoRps = rps.DataEmissao,
                        NaturezaOperacao = rps.NaturezaOperacao,
                        OptanteSimplesNacional = rps.OptanteSimplesNacional,
                        IncentivadorCultural = rps.IncentivadorCultural,
                        Servico = rps.Servico,
                        PrestadorServico = new tcDadosPrestador { IdentificacaoPrestador = rps.Prestador },
                        TomadorServico = rps.Tomador,
                    },
                },
            };
            notasPorRps[Chave(rps.Prestador.Cnpj, rps.IdentificacaoRps)] = nota;
            return nota;
        }

        ConsultarLoteRpsResposta ConsultaLote(ConsultarLoteRpsEnvio envio)
        {
            tcCompNfse[] notas;
            if (notasPorLote.TryGetValue(envio.Protocolo ?? "", out notas))
            {
                return new ConsultarLoteRpsResposta { ListaNfse = notas };
            }
            return new ConsultarLoteRpsResposta { ListaMensagemRetorno = Mensagem("E86", "Protocolo " + envio.Protocolo + " nao encontrado.", "Informe o protocolo recebido no envio do lote.") };
        }

        ConsultarNfseRpsResposta ConsultaRps(ConsultarNfseRpsEnvio envio)
        {
            tcCompNfse nota;
            if (notasPorRps.TryGetValue(Chave(envio.Prestador.Cnpj, envio.IdentificacaoRps), out nota))
            {
                return new ConsultarNfseRpsResposta { CompNfse = nota };
            }
            return new ConsultarNfseRpsResposta { ListaMensagemRetorno = Mensagem("E92", "RPS " + envio.IdentificacaoRps.Numero + " nao encontrado.", "Informe um RPS ja enviado.") };
        }
    }
}
