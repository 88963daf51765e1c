/*
 * Talks SOAP to the municipal ISS service and defines the XML shapes of its messages. IssService
 * inherits SoapHttpClientProtocol. Each of its methods hands its one request object to Invoke
 * under the operation name. Invoke serializes that object as the whole body of a document/literal
 * bare envelope, posts it to the proxy's Url with an empty SOAPAction, and returns the reply
 * element, deserialized, as element 0 of its result. Every request and reply element is qualified
 * by the namespace taken from the plug-in class. XmlSerializer maps the plain classes below,
 * turning each public field into a child element in declaration order.
 */
using System;
using System.Web.Services;
using System.Web.Services.Description;
using System.Web.Services.Protocols;
using System.Xml;
using System.Xml.Serialization;

namespace nfse_arrecadanet
{
    /// <summary>
    /// Client of the municipal ISS SOAP service (document/literal, bare): the three operations
    /// that the plug-in calls, each a typed request in and a typed reply out.
    /// </summary>
    [WebServiceBinding(Name = "IssSoapBinding", Namespace = NAMESPACE)]
    public class IssService : SoapHttpClientProtocol
    {
        /// <summary>
        /// Shared with the plug-in class, so changing it there changes the binding and every
        /// element qualified here.
        /// </summary>
        const string NAMESPACE = plugins.plugin_arrecadanet.NAMESPACE;

        [SoapDocumentMethod("", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("EnviarLoteRpsResposta", Namespace = NAMESPACE)]
        public EnviarLoteRpsResposta RecepcionarLoteRps([XmlElement(Namespace = NAMESPACE)] EnviarLoteRpsEnvio EnviarLoteRpsEnvio)
        {
            // Invoke finds this method's SOAP metadata by the string it receives, so that string
            // must equal the C# method name. A SOAP fault in the reply comes out of Invoke as a
            // SoapException, not as a result.
            return (EnviarLoteRpsResposta)Invoke("RecepcionarLoteRps", new object[] { EnviarLoteRpsEnvio })[0];
        }

        [SoapDocumentMethod("", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("ConsultarLoteRpsResposta", Namespace = NAMESPACE)]
        public ConsultarLoteRpsResposta ConsultarLoteRps([XmlElement(Namespace = NAMESPACE)] ConsultarLoteRpsEnvio ConsultarLoteRpsEnvio)
        {
            return (ConsultarLoteRpsResposta)Invoke("ConsultarLoteRps", new object[] { ConsultarLoteRpsEnvio })[0];
        }

        /// <summary>
        /// The operation is named ConsultarNfsePorRps, but its elements are ConsultarNfseRpsEnvio
        /// and ConsultarNfseRpsResposta, because element names come from the parameter name and the
        /// return attribute, not from the method name.
        /// </summary>
        [SoapDocumentMethod("", Use = SoapBindingUse.Literal, ParameterStyle = SoapParameterStyle.Bare)]
        [return: XmlElement("ConsultarNfseRpsResposta", Namespace = NAMESPACE)]
        public ConsultarNfseRpsResposta ConsultarNfsePorRps([XmlElement(Namespace = NAMESPACE)] ConsultarNfseRpsEnvio ConsultarNfseRpsEnvio)
        {
            return (ConsultarNfseRpsResposta)Invoke("ConsultarNfsePorRps", new object[] { ConsultarNfseRpsEnvio })[0];
        }
    }

    /// <summary>
    /// A batch request holds LoteRps followed by an optional XML-DSig Signature element.
    /// XmlAnyElement writes that element as given and leaves it out while Signature is null.
    /// </summary>
    public class EnviarLoteRpsEnvio
    {
        public tcLoteRps LoteRps;
        [XmlAnyElement("Signature", Namespace = "http://www.w3.org/2000/09/xmldsig#")]
        public XmlElement Signature;
    }

    /// <summary>
    /// QuantidadeRps is sent as it is set, and nothing here ties it to ListaRps.Length. ListaRps
    /// becomes a ListaRps wrapper holding one Rps element per item.
    /// </summary>
    public class tcLoteRps
    {
        public string NumeroLote;
        public string Cnpj;
        public string InscricaoMunicipal;
        public int QuantidadeRps;
        [XmlArrayItem("Rps")]
        public tcRps[] ListaRps;
    }

    public class tcRps { public tcInfRps InfRps; }

    public class tcInfRps
    {
        public tcIdentificacaoRps IdentificacaoRps;
        /// <summary>
        /// DateTime fields are written as xs:dateTime, so a field that is never set goes out as
        /// DateTime.MinValue.
        /// </summary>
        public DateTime DataEmissao;
        /// <summary>
        /// Codes go out as numbers. For example, RegimeEspecialTributacao 3 is written only while
        /// RegimeEspecialTributacaoSpecified is true; with the flag left false the element is
        /// dropped, whatever its value.
        /// </summary>
        public sbyte NaturezaOperacao;
        public sbyte RegimeEspecialTributacao;
        [XmlIgnore]
        public bool RegimeEspecialTributacaoSpecified;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        public sbyte Status;
        public tcIdentificacaoRps RpsSubstituido;
        public tcDadosServico Servico;
        public tcIdentificacaoPrestador Prestador;
        public tcDadosTomador Tomador;
    }

    public class tcIdentificacaoRps
    {
        public string Numero;
        public string Serie;
        public sbyte Tipo;
    }

    public class tcDadosServico
    {
        public tcValores Valores;
        public string ItemListaServico;
        public int CodigoCnae;
        public string CodigoTributacaoMunicipio;
        public string Discriminacao;
        public int CodigoMunicipio;
    }

    public class tcValores
    {
        /// <summary>
        /// None of these decimals has a Specified flag, so each one is always written, as 0 when
        /// never set.
        /// </summary>
        public decimal ValorServicos;
        public decimal ValorDeducoes;
        public decimal ValorPis;
        public decimal ValorCofins;
        public decimal ValorInss;
        public decimal ValorIr;
        public decimal ValorCsll;
        public sbyte IssRetido;
        public decimal ValorIss;
        public decimal ValorIssRetido;
        public decimal OutrasRetencoes;
        public decimal BaseCalculo;
        public decimal Aliquota;
        public decimal ValorLiquidoNfse;
        public decimal DescontoIncondicionado;
        public decimal DescontoCondicionado;
    }

    public class tcIdentificacaoPrestador
    {
        public string Cnpj;
        public string InscricaoMunicipal;
    }

    /// <summary>
    /// Cpf and Cnpj are two plain elements. A null string is left out, so setting just one of them
    /// sends just that one.
    /// </summary>
    public class tcCpfCnpj
    {
        public string Cpf;
        public string Cnpj;
    }

    public class tcIdentificacaoTomador
    {
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcEndereco
    {
        public string Endereco;
        public string Numero;
        public string Complemento;
        public string Bairro;
        public int CodigoMunicipio;
        public string Uf;
        public int Cep;
        /// <summary>
        /// Cep is an int and is written only while CepSpecified is true. As an int it loses leading
        /// zeros, so 01234567 goes out as 1234567.
        /// </summary>
        [XmlIgnore]
        public bool CepSpecified;
    }

    public class tcContato
    {
        public string Telefone;
        public string Email;
    }

    public class tcDadosTomador
    {
        public tcIdentificacaoTomador IdentificacaoTomador;
        public string RazaoSocial;
        public tcEndereco Endereco;
        public tcContato Contato;
    }

    public class tcDadosPrestador
    {
        public tcIdentificacaoPrestador IdentificacaoPrestador;
        public tcEndereco Endereco;
    }

    public class tcIdentificacaoIntermediarioServico
    {
        public string RazaoSocial;
        public tcCpfCnpj CpfCnpj;
        public string InscricaoMunicipal;
    }

    public class tcIdentificacaoOrgaoGerador
    {
        public int CodigoMunicipio;
        public string Uf;
    }

    public class tcInfNfse
    {
        [XmlAttribute]
        public string id;
        public string Numero;
        public string CodigoVerificacao;
        public DateTime DataEmissao;
        public tcIdentificacaoRps IdentificacaoRps;
        public DateTime DataEmissaoRps;
        public sbyte NaturezaOperacao;
        public sbyte OptanteSimplesNacional;
        public sbyte IncentivadorCultural;
        public DateTime Competencia;
        public tcDadosServico Servico;
        public tcDadosPrestador PrestadorServico;
        public tcDadosTomador TomadorServico;
        public tcIdentificacaoIntermediarioServico IntermediarioServico;
        public tcIdentificacaoOrgaoGerador OrgaoGerador;
    }

    public class tcNfse { public tcInfNfse InfNfse; }
    public class tcCompNfse { public tcNfse Nfse; }

    public class tcMensagemRetorno
    {
        public string Codigo;
        public string Mensagem;
        public string Correcao;
    }

    /// <summary>
    /// When the reply has no Protocolo or ListaMensagemRetorno element, that field stays null; an
    /// absent DataRecebimento stays DateTime.MinValue.
    /// </summary>
    public class EnviarLoteRpsResposta
    {
        public string NumeroLote;
        public DateTime DataRecebimento;
        public string Protocolo;
        [XmlArrayItem("MensagemRetorno")]
        public tcMensagemRetorno[] ListaMensagemRetorno;
    }

    public class ConsultarLoteRpsEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        public string Protocolo;
    }

    public class ConsultarLoteRpsResposta
    {
        [XmlArrayItem("CompNfse")]
        public tcCompNfse[] ListaNfse;
        [XmlArrayItem("MensagemRetorno")]
        public tcMensagemRetorno[] ListaMensagemRetorno;
    }

    public class ConsultarNfseRpsEnvio
    {
        public tcIdentificacaoRps IdentificacaoRps;
        public tcIdentificacaoPrestador Prestador;
    }

    public class ConsultarNfseRpsResposta
    {
        public tcCompNfse CompNfse;
        [XmlArrayItem("MensagemRetorno")]
        public tcMensagemRetorno[] ListaMensagemRetorno;
    }

    public class ConsultarNfseEnvio
    {
        public tcIdentificacaoPrestador Prestador;
        /// <summary>
        /// A number here, where the host's model uses text; the tests expect "000042" to arrive
        /// here as 42.
        /// </summary>
        public long NumeroNfse;
    }

    public class CancelarNfseEnvio { public tcPedidoCancelamento Pedido; }
    public class tcPedidoCancelamento { public tcInfPedidoCancelamento InfPedidoCancelamento; }

    public class tcInfPedidoCancelamento
    {
        /// <summary>
        /// The attribute is a lower-case id and CodigoCancelamento is a string. The tests expect
        /// the host's Id and its sbyte code to land here, with 2 becoming "2".
        /// </summary>
        [XmlAttribute]
        public string id;
        public tcIdentificacaoNfse IdentificacaoNfse;
        public string CodigoCancelamento;
    }

    /// <summary>
    /// Carries the CNPJ as a flat string, where the host's model uses a Cpf/Cnpj choice.
    /// </summary>
    public class tcIdentificacaoNfse
    {
        public string Numero;
        public string Cnpj;
        public string InscricaoMunicipal;
        public int CodigoMunicipio;
    }
}
