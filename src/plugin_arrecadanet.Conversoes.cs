/*
 * Translates between the standard NFS-e model in nfsetipos and the municipal model in
 * nfse_arrecadanet, in both directions. The request converters (batch send, batch query, query by
 * RPS, query by number, cancellation) each build a new municipal object from a standard one and
 * return it. ConverteNfse works the other way: it fills a standard invoice that the caller
 * supplies from a municipal one. The send converter and ConverteNfse map ISS exigibility to
 * operation nature and back, and they encode and decode the numeric CEP, so a change to one side
 * needs the matching change on the other. incluidecimal is the shared helper that gives amounts
 * two decimal places, and no state is kept between calls.
 */
using nfse_arrecadanet;
using nfsetipos;
using System;
using System.Globalization;
using System.Text.RegularExpressions;

namespace plugins
{
    partial class plugin_arrecadanet
    {
        /// <summary>
        /// Maps a standard batch to the municipal one. QuantidadeRps sizes the array and drives the
        /// loop, so the source ListaRps must have at least that many entries or indexing throws.
        /// Only the issuer's Cnpj slot is read from CpfCnpj.Item, whatever kind it holds.
        /// </summary>
        private nfse_arrecadanet.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(nfsetipos.EnviarLoteRpsEnvio orig, nfsetipos.tcComplementoLote complementoLoteOrig)
        {
            // Builds a new target graph on every call. complementoLoteOrig is read only for the
            // provider's address municipality, which the nature-of-operation test uses for each
            // RPS.
            var l_parametro = new nfse_arrecadanet.EnviarLoteRpsEnvio();
            l_parametro.LoteRps = new nfse_arrecadanet.tcLoteRps();
            l_parametro.LoteRps.NumeroLote = orig.LoteRps.NumeroLote;
            l_parametro.LoteRps.Cnpj = orig.LoteRps.CpfCnpj.Item;
            l_parametro.LoteRps.InscricaoMunicipal = orig.LoteRps.InscricaoMunicipal;
            l_parametro.LoteRps.QuantidadeRps = orig.LoteRps.QuantidadeRps;
            // A zero count gives an empty ListaRps, so the loop is skipped and a batch with no RPS
            // is returned. A negative count throws when the array is created.
            l_parametro.LoteRps.ListaRps = new nfse_arrecadanet.tcRps[l_parametro.LoteRps.QuantidadeRps];

             // Source entry i always fills target entry i, so the RPS order of the batch is kept.
             for (int i = 0; i < l_parametro.LoteRps.QuantidadeRps; i++)
            {
                l_parametro.LoteRps.ListaRps[i] = new nfse_arrecadanet.tcRps();
                l_parametro.LoteRps.ListaRps[i].InfRps = new nfse_arrecadanet.tcInfRps();
                var InfRpsDest = l_parametro.LoteRps.ListaRps[i].InfRps;
                // InfRpsOrg is the Rps nested inside the declaration. InfDeclOrg is the
                // declaration itself, which holds Servico, Prestador, Tomador and the tax flags
                // read below.
                var InfRpsOrg = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico.Rps;
                var InfDeclOrg = orig.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                
                // Servico is created before ServicoDest is taken, so the alias points into the
                // target and everything written through it lands in InfRpsDest.
                InfRpsDest.Servico = new nfse_arrecadanet.tcDadosServico();
                var ServicoDest = InfRpsDest.Servico;
                var ServicoOrg = InfDeclOrg.Servico;

                InfRpsDest.IdentificacaoRps = new nfse_arrecadanet.tcIdentificacaoRps();
                InfRpsDest.IdentificacaoRps.Numero = InfRpsOrg.IdentificacaoRps.Numero;
                InfRpsDest.IdentificacaoRps.Serie = InfRpsOrg.IdentificacaoRps.Serie;
                InfRpsDest.IdentificacaoRps.Tipo = InfRpsOrg.IdentificacaoRps.Tipo;
                InfRpsDest.DataEmissao = InfRpsOrg.DataEmissao;
                // Maps ISS exigibility to the municipal operation nature: 1 and 4 become 1, 2 and
                // 3 become 3, 5→4, 6→5, 7→6. Any other value leaves NaturezaOperacao at its
                // default.
                switch (ServicoOrg.ExigibilidadeISS)
                {
                    case 1:
                    case 4:
                        InfRpsDest.NaturezaOperacao = 1;
                        break;
                    case 2:
                    case 3:
                        InfRpsDest.NaturezaOperacao = 3;
                        break;
                    case 5:
                        InfRpsDest.NaturezaOperacao = 4;
                        break;
                    case 6:
                        InfRpsDest.NaturezaOperacao = 5;
                        break;
                    case 7:
                        InfRpsDest.NaturezaOperacao = 6;
                        break;
                }

                // A service municipality that differs from the provider's address municipality
                // overrides the switch result with nature 2. For that reason this test must stay
                // after the switch.
                if (ServicoOrg.CodigoMunicipio != complementoLoteOrig.DadosPrestador.Endereco.CodigoMunicipio)
                {
                    // Example: exigibility 6 first gives nature 5, and then a service municipality
                    // code different from the provider's replaces it with 2.
                    InfRpsDest.NaturezaOperacao = 2;
                }


                // The Specified flag travels with its value, so the regime is emitted only when
                // the source marked it as present. ConverteNfse does not read it back.
                InfRpsDest.RegimeEspecialTributacaoSpecified = InfDeclOrg.RegimeEspecialTributacaoSpecified;
                InfRpsDest.RegimeEspecialTributacao = InfDeclOrg.RegimeEspecialTributacao;

                InfRpsDest.OptanteSimplesNacional = InfDeclOrg.OptanteSimplesNacional;
                // The source's IncentivoFiscal feeds the target's IncentivadorCultural.
                // ConverteNfse copies it back the other way at its end.
                InfRpsDest.IncentivadorCultural = InfDeclOrg.IncentivoFiscal;
                InfRpsDest.Status = InfRpsOrg.Status;

                // The replaced RPS is optional. When the source has none, the target's
                // RpsSubstituido is never created.
                if (InfRpsOrg.RpsSubstituido != null)
                {
                    InfRpsDest.RpsSubstituido = new nfse_arrecadanet.tcIdentificacaoRps();
                    InfRpsDest.RpsSubstituido.Numero = InfRpsOrg.RpsSubstituido.Numero;
                    InfRpsDest.RpsSubstituido.Serie = InfRpsOrg.RpsSubstituido.Serie;
                    InfRpsDest.RpsSubstituido.Tipo = InfRpsOrg.RpsSubstituido.Tipo;
                }

                ServicoDest.Valores = new nfse_arrecadanet.tcValores();
                var ValoresDest = ServicoDest.Valores;
                var ValoresOrg = ServicoOrg.Valores;
                // Each amount passes through incluidecimal to force two decimal places in the
                // serialized value.
                ValoresDest.ValorServicos = incluidecimal(ValoresOrg.ValorServicos);
                // Amounts are rounded through incluidecimal whether or not the source marked them
                // as specified. An unset amount with a stored value of 0 becomes 0.00.
                ValoresDest.ValorDeducoes = incluidecimal(ValoresOrg.ValorDeducoes);
                ValoresDest.ValorPis = incluidecimal(ValoresOrg.ValorPis);
                ValoresDest.ValorCofins = incluidecimal(ValoresOrg.ValorCofins);
                ValoresDest.ValorInss = incluidecimal(ValoresOrg.ValorInss);
                ValoresDest.ValorIr = incluidecimal(ValoresOrg.ValorIr);
                ValoresDest.ValorCsll = incluidecimal(ValoresOrg.ValorCsll);
                // IssRetido is copied unchanged, and its value decides ValorIssRetido further
                // down.
                ServicoDest.Valores.IssRetido = ServicoOrg.IssRetido;
                ValoresDest.ValorIss = incluidecimal(ValoresOrg.ValorIss);
                ValoresDest.OutrasRetencoes = incluidecimal(ValoresOrg.OutrasRetencoes);
                // Base = services − deductions (if specified) − unconditional discount (if
                // specified). Example: 1000.00 − 100.00 − 50.00 = 850.00.
                ValoresDest.BaseCalculo = incluidecimal(ValoresOrg.ValorServicos);
                if (ValoresOrg.ValorDeducoesSpecified)
                {
                    ValoresDest.BaseCalculo -= ValoresOrg.ValorDeducoes;
                }
                if (ValoresOrg.DescontoIncondicionadoSpecified)
                {
                    ValoresDest.BaseCalculo -= ValoresOrg.DescontoIncondicionado ;
                }

                // The source rate is a percentage and the target expects a fraction. For example,
                // 5 becomes 0.05.
                ValoresDest.Aliquota = ValoresOrg.Aliquota / 100;
                // Retained ISS counts only when IssRetido is 1. Any other value means nothing is
                // withheld.
                if (ServicoOrg.IssRetido == 1)
                {
                    // This takes the ISS that was already passed through incluidecimal above, so
                    // it has to run after that assignment.
                    ValoresDest.ValorIssRetido = ValoresDest.ValorIss;
                }
                else
                {
                    ValoresDest.ValorIssRetido = 0;
                }

                // Net = services − retained ISS − PIS − COFINS − INSS − IR − CSLL − other
                // withholdings − both discounts. Unspecified source values subtract as their
                // stored value, typically zero. Example: 1000 − 50 − 6.5 − 30 − 0 − 15 − 10 − 0 −
                // 0 − 0 = 888.50.
                ValoresDest.ValorLiquidoNfse = ValoresOrg.ValorServicos;
                ValoresDest.ValorLiquidoNfse -= ValoresDest.ValorIssRetido;
                ValoresDest.ValorLiquidoNfse -= ValoresOrg.ValorPis;
                ValoresDest.ValorLiquidoNfse -= ValoresOrg.ValorCofins;
                ValoresDest.ValorLiquidoNfse -= ValoresOrg.ValorInss;
                ValoresDest.ValorLiquidoNfse -= ValoresOrg.ValorIr;
                ValoresDest.ValorLiquidoNfse -= ValoresOrg.ValorCsll;
                ValoresDest.ValorLiquidoNfse -= ValoresOrg.OutrasRetencoes;
                ValoresDest.ValorLiquidoNfse -= ValoresOrg.DescontoIncondicionado;
                ValoresDest.ValorLiquidoNfse -= ValoresOrg.DescontoCondicionado;
                // Both discounts are copied to the target only after being subtracted from the net
                // value. Their order relative to the subtraction does not change the result.
                ValoresDest.DescontoCondicionado = ValoresOrg.DescontoCondicionado;
                ValoresDest.DescontoIncondicionado = ValoresOrg.DescontoIncondicionado;

                // Service codes, description and service municipality are copied unchanged.
                // CodigoMunicipio is the same value that was compared with the provider's
                // municipality above.
                ServicoDest.ItemListaServico = ServicoOrg.ItemListaServico;
                ServicoDest.CodigoCnae = ServicoOrg.CodigoCnae;
                ServicoDest.CodigoTributacaoMunicipio = ServicoOrg.CodigoTributacaoMunicipio;
                ServicoDest.Discriminacao = ServicoOrg.Discriminacao;
                ServicoDest.CodigoMunicipio = ServicoOrg.CodigoMunicipio;

                InfRpsDest.Prestador = new nfse_arrecadanet.tcIdentificacaoPrestador();
                // This is the provider of each RPS, taken from its own declaration and separate
                // from the batch-level Cnpj. Item goes into Cnpj whatever ItemElementName says.
                InfRpsDest.Prestador.Cnpj = InfDeclOrg.Prestador.CpfCnpj.Item;
                InfRpsDest.Prestador.InscricaoMunicipal = InfDeclOrg.Prestador.InscricaoMunicipal;


                // Tomador is always created, even when the source has no identification, address
                // or contact. TomadorOrg is dereferenced without a test, so a declaration without
                // a recipient throws here.
                InfRpsDest.Tomador = new nfse_arrecadanet.tcDadosTomador();
                var TomadorDest = InfRpsDest.Tomador;
                var TomadorOrg = InfDeclOrg.Tomador;
                if (TomadorOrg.IdentificacaoTomador != null)
                {
                    TomadorDest.IdentificacaoTomador = new nfse_arrecadanet.tcIdentificacaoTomador();
                    if (TomadorOrg.IdentificacaoTomador.CpfCnpj != null)
                    {
                        TomadorDest.IdentificacaoTomador.CpfCnpj = new nfse_arrecadanet.tcCpfCnpj();
                        // The choice element decides which target field is filled. Anything not
                        // marked Cnpj is treated as Cpf.
                        if (TomadorOrg.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) TomadorDest.IdentificacaoTomador.CpfCnpj.Cnpj = TomadorOrg.IdentificacaoTomador.CpfCnpj.Item; else TomadorDest.IdentificacaoTomador.CpfCnpj.Cpf = TomadorOrg.IdentificacaoTomador.CpfCnpj.Item;
                    }

                    // The municipal registration is copied even when the source identification has
                    // no CpfCnpj.
                    TomadorDest.IdentificacaoTomador.InscricaoMunicipal = TomadorOrg.IdentificacaoTomador.InscricaoMunicipal;
                }

                TomadorDest.RazaoSocial = TomadorOrg.RazaoSocial;

                if (TomadorOrg.Endereco != null)
                {
                    TomadorDest.Endereco = new nfse_arrecadanet.tcEndereco();
                    TomadorDest.Endereco.Endereco = TomadorOrg.Endereco.Endereco;
                    TomadorDest.Endereco.Numero= TomadorOrg.Endereco.Numero;
                    TomadorDest.Endereco.Complemento = TomadorOrg.Endereco.Complemento;
                    TomadorDest.Endereco.Bairro = TomadorOrg.Endereco.Bairro;
                    TomadorDest.Endereco.CodigoMunicipio = TomadorOrg.Endereco.CodigoMunicipio;
                    TomadorDest.Endereco.Uf = TomadorOrg.Endereco.Uf;
                    // The target CEP is numeric: only its digits are sent, and an empty CEP is left out.
                    var l_cep = Regex.Replace(TomadorOrg.Endereco.Cep ?? "", "[^0-9]", "");
                    TomadorDest.Endereco.CepSpecified = l_cep.Length > 0;
                    // Example: "01310-100" strips to "01310100" and parses to 1310100, losing the
                    // leading zero, which ConverteNfse pads back. Null or "" gives CepSpecified
                    // false and Cep 0. More digits than Int32 holds makes Parse throw.
                    TomadorDest.Endereco.Cep = TomadorDest.Endereco.CepSpecified ? Int32.Parse(l_cep) : 0;
                }

                // Contact is optional, so without it the target's Contato stays null.
                if (TomadorOrg.Contato != null)
                {
                    TomadorDest.Contato = new nfse_arrecadanet.tcContato();
                    TomadorDest.Contato.Telefone = TomadorOrg.Contato.Telefone;
                    TomadorDest.Contato.Email = TomadorOrg.Contato.Email;
                }
            }
            return l_parametro;
        }

        /// <summary>
        /// Copies only the provider and protocol. The provider's Cnpj slot takes CpfCnpj.Item
        /// as-is.
        /// </summary>
        public nfse_arrecadanet.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(nfsetipos.ConsultarLoteRpsEnvio orig)
        {
            var l_parametro = new nfse_arrecadanet.ConsultarLoteRpsEnvio();
            l_parametro.Prestador = new nfse_arrecadanet.tcIdentificacaoPrestador();
            l_parametro.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            l_parametro.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            // The protocol passes through unchanged. Nothing else from orig is read.
            l_parametro.Protocolo = orig.Protocolo;
            return l_parametro;
        }

        /// <summary>
        /// Builds a query by RPS. The provider's Cnpj slot takes CpfCnpj.Item whatever its kind,
        /// and the RPS number, series and type are copied into a new identification.
        /// </summary>
        public nfse_arrecadanet.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(nfsetipos.ConsultarNfseRpsEnvio orig)
        {
            var l_parametro = new nfse_arrecadanet.ConsultarNfseRpsEnvio();
            l_parametro.Prestador = new nfse_arrecadanet.tcIdentificacaoPrestador();
            l_parametro.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            l_parametro.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            l_parametro.IdentificacaoRps = new nfse_arrecadanet.tcIdentificacaoRps();
            l_parametro.IdentificacaoRps.Numero = orig.IdentificacaoRps.Numero;
            l_parametro.IdentificacaoRps.Serie = orig.IdentificacaoRps.Serie;
            l_parametro.IdentificacaoRps.Tipo = orig.IdentificacaoRps.Tipo;
            return l_parametro;
        }

        /// <summary>
        /// Turns the standard range query into the municipal query by number, filling only the
        /// provider and one invoice number.
        /// </summary>
        public nfse_arrecadanet.ConsultarNfseEnvio ConverteConsultarNfseEnvio(nfsetipos.ConsultarNfseFaixaEnvio orig)
        {
            var l_parametro = new nfse_arrecadanet.ConsultarNfseEnvio();
            l_parametro.Prestador = new nfse_arrecadanet.tcIdentificacaoPrestador();
            l_parametro.Prestador.Cnpj = orig.Prestador.CpfCnpj.Item;
            l_parametro.Prestador.InscricaoMunicipal = orig.Prestador.InscricaoMunicipal;
            // Only the first number of the range is used. The municipal request holds a single
            // NFS-e number.
            l_parametro.NumeroNfse = Funcoes.FunGenericas.retornaNumeroNfse( orig.Faixa.NumeroNfseInicial );

            return l_parametro;
        }

        public nfse_arrecadanet.CancelarNfseEnvio ConverteCancelarNfseEnvio(nfsetipos.CancelarNfseEnvio orig)
        {
            // Builds the cancellation request. The source Id goes into the lowercase id member,
            // and the NFS-e identification is rebuilt field by field.
            nfse_arrecadanet.CancelarNfseEnvio l_parametro = new nfse_arrecadanet.CancelarNfseEnvio();
            l_parametro.Pedido = new nfse_arrecadanet.tcPedidoCancelamento();
            l_parametro.Pedido.InfPedidoCancelamento = new nfse_arrecadanet.tcInfPedidoCancelamento();
            l_parametro.Pedido.InfPedidoCancelamento.id = orig.Pedido.InfPedidoCancelamento.Id;
            l_parametro.Pedido.InfPedidoCancelamento.IdentificacaoNfse = new nfse_arrecadanet.tcIdentificacaoNfse();
            // CpfCnpj.Item goes into the Cnpj slot whatever its kind, as in the other request
            // converters.
            l_parametro.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Cnpj = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
            l_parametro.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;
            l_parametro.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero;
            l_parametro.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio = orig.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
            // The cancellation code becomes text because the target field is a string.
            l_parametro.Pedido.InfPedidoCancelamento.CodigoCancelamento = orig.Pedido.InfPedidoCancelamento.CodigoCancelamento.ToString();
            return l_parametro;
        }


        /// <summary>
        /// Copies a municipal invoice into the standard model. Fields with no municipal counterpart
        /// are nulled or marked unspecified, so they are left out when serialized.
        /// </summary>
        private void ConverteNfse(nfse_arrecadanet.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            // nfseDest must be non-null and is filled in place, with nothing returned. Fields this
            // method never writes keep whatever the caller had set.
            nfseDest.Id = nfseOrig.id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            // Setting these to null drops any value already on nfseDest, because the municipal
            // invoice has nothing to put there.
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;

            // esta funcionalidade so esta presente no campo valores do servico
            if (nfseOrig.Servico != null && nfseOrig.Servico.Valores != null)
            {
                // Only the net value is computed. The other three totals are flagged unspecified
                // so they are not emitted.
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculoSpecified = false;
                nfseDest.ValoresNfse.AliquotaSpecified = false;
                nfseDest.ValoresNfse.ValorIssSpecified = false;
                // Net value here ignores retained ISS, discounts and other withholdings. Zero or
                // negative withholdings subtract nothing. Example: 1000 − 10 − 30 − 0 − 15 − 5 =
                // 940.
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.Servico.Valores.ValorServicos 
                    - (nfseOrig.Servico.Valores.ValorPis <= 0 ? 0 : nfseOrig.Servico.Valores.ValorPis) 
                    - (nfseOrig.Servico.Valores.ValorCofins <= 0 ? 0 : nfseOrig.Servico.Valores.ValorCofins)
                    - (nfseOrig.Servico.Valores.ValorInss <= 0 ? 0 : nfseOrig.Servico.Valores.ValorInss) 
                    - (nfseOrig.Servico.Valores.ValorIr <= 0 ? 0 : nfseOrig.Servico.Valores.ValorIr)
                    - (nfseOrig.Servico.Valores.ValorCsll <= 0 ? 0 : nfseOrig.Servico.Valores.ValorCsll);
            }

            // The municipal invoice has no credit value, so the credit is always marked
            // unspecified.
            nfseDest.ValorCreditoSpecified = false;

            // The provider address is converted only when both PrestadorServico and its Endereco
            // exist. Otherwise EnderecoPrestadorServico keeps the caller's value.
            if (nfseOrig.PrestadorServico != null && nfseOrig.PrestadorServico.Endereco != null)
            {

                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                // Endereco is already known to be non-null inside this block, so the flag is
                // always set to true.
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco == null ? false : true;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                // No country code comes from the municipal address, so it is marked unspecified.
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified = false;
                // The municipal CEP is numeric; as text it takes back its eight digits.
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.CepSpecified ? nfseOrig.PrestadorServico.Endereco.Cep.ToString("00000000") : null;
            }
            
            // The issuing body is copied only when present. Otherwise nfseDest.OrgaoGerador is
            // left untouched.
            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                nfseDest.OrgaoGerador.Uf = nfseOrig.OrgaoGerador.Uf;
            }

            // The declaration and its Rps are always created anew, which replaces any declaration
            // nfseDest already held.
            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico = new nfsetipos.tcInfDeclaracaoPrestacaoServico();
            var l_info = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;

            l_info.Rps = new nfsetipos.tcInfRps();
            // Without a municipal RPS identification, the Rps keeps a null IdentificacaoRps but
            // still receives its date and status.
            if (nfseOrig.IdentificacaoRps != null)
            {
                l_info.Rps.IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                l_info.Rps.IdentificacaoRps.Numero = nfseOrig.IdentificacaoRps.Numero;
                l_info.Rps.IdentificacaoRps.Serie = nfseOrig.IdentificacaoRps.Serie;
                l_info.Rps.IdentificacaoRps.Tipo = nfseOrig.IdentificacaoRps.Tipo;
            }
            // The RPS date comes from DataEmissaoRps, which is separate from the invoice's own
            // DataEmissao copied earlier.
            l_info.Rps.DataEmissao = nfseOrig.DataEmissaoRps;
            // The RPS status is always reported as 1, whatever the source says.
            l_info.Rps.Status = 1;
            l_info.Rps.RpsSubstituido = null;

            l_info.Competencia = nfseOrig.Competencia;
            // The chained assignment makes l_info_serv and l_info.Servico the same new object.
            var l_info_serv = l_info.Servico = new nfsetipos.tcDadosServico();
            var l_nfse_serv = nfseOrig.Servico;

            // Servico is dereferenced after this block without a null test, so a null Servico
            // throws below.
            if (l_nfse_serv.Valores != null)
            {
                // Only ValorServicos is carried into the declaration. Every other amount is marked
                // unspecified, so withholdings appear only through the ValorLiquidoNfse computed
                // earlier.
                l_info_serv.Valores = new nfsetipos.tcValoresDeclaracaoServico();
                nfse_arrecadanet.tcValores l_nfse_val = l_nfse_serv.Valores;
                nfsetipos.tcValoresDeclaracaoServico l_info_val = l_info_serv.Valores;
                l_info_val.ValorServicos = l_nfse_val.ValorServicos;
                l_info_val.ValorDeducoesSpecified = false;
                l_info_val.ValorPisSpecified = false;
                l_info_val.ValorCofinsSpecified = false;
                l_info_val.ValorInssSpecified = false;
                l_info_val.ValorIrSpecified = false;
                l_info_val.ValorCsllSpecified = false;
                l_info_val.OutrasRetencoesSpecified = false;
                l_info_val.ValorIssSpecified = false;
                l_info_val.AliquotaSpecified = false;
                l_info_val.DescontoIncondicionadoSpecified = false;
                l_info_val.DescontoCondicionadoSpecified = false;

                // IssRetido is set only when the municipal service has Valores. Otherwise it keeps
                // its default.
                l_info_serv.IssRetido = l_nfse_serv.Valores.IssRetido;
            }

            l_info_serv.ResponsavelRetencaoSpecified = false;
            l_info_serv.ItemListaServico = l_nfse_serv.ItemListaServico;
            // l_nfse_serv was already dereferenced on the line before, so this test can never give
            // false, and CodigoCnae is always flagged as specified.
            l_info_serv.CodigoCnaeSpecified = l_nfse_serv == null ? false : true;
            l_info_serv.CodigoCnae = l_nfse_serv.CodigoCnae;
            l_info_serv.CodigoTributacaoMunicipio = l_nfse_serv.CodigoTributacaoMunicipio;
            l_info_serv.Discriminacao = l_nfse_serv.Discriminacao;
            l_info_serv.CodigoMunicipio = l_nfse_serv.CodigoMunicipio;
            // The country code is fixed for every converted service.
            l_info_serv.CodigoPais = "1058";

            // Reverse of the send mapping: natures 1 and 2 become exigibility 1, 3→3, 4→5, 5→6,
            // 6→7. The split between source values 1/4 and 2/3 made on send cannot be recovered.
            switch (nfseOrig.NaturezaOperacao)
            {
                // A nature outside 1 to 6 leaves ExigibilidadeISS at its default. Round trip:
                // exigibility 4 is sent as nature 1 and comes back as 1, and a service in another
                // municipality is sent as 2 and also comes back as 1.
                case 1:
                case 2:
                    l_info_serv.ExigibilidadeISS = 1;
                    break;
                case 3:
                    l_info_serv.ExigibilidadeISS = 3;
                    break;
                case 4:
                    l_info_serv.ExigibilidadeISS = 5;
                    break;
                case 5:
                    l_info_serv.ExigibilidadeISS = 6;
                    break;
                case 6:
                    l_info_serv.ExigibilidadeISS = 7;
                    break;
            }

            // The municipal invoice gives no incidence municipality or process number, so both are
            // left out.
            l_info_serv.MunicipioIncidenciaSpecified = false;

            l_info_serv.NumeroProcesso = null;

            // The provider identification is always tagged Cnpj, mirroring the send side, which
            // puts Item into Cnpj. IdentificacaoPrestador is dereferenced without a test.
            if (nfseOrig.PrestadorServico != null)
            {
                l_info.Prestador = new nfsetipos.tcIdentificacaoPrestador();
                l_info.Prestador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                l_info.Prestador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                l_info.Prestador.CpfCnpj.Item = nfseOrig.PrestadorServico.IdentificacaoPrestador.Cnpj;
                l_info.Prestador.InscricaoMunicipal = nfseOrig.PrestadorServico.IdentificacaoPrestador.InscricaoMunicipal;
            }

            // IdentificacaoTomador and its CpfCnpj are dereferenced without a test, so a recipient
            // that lacks either throws below.
            if (nfseOrig.TomadorServico != null)
            {
                l_info.Tomador = new nfsetipos.tcDadosTomador();
                l_info.Tomador.IdentificacaoTomador = new nfsetipos.tcIdentificacaoTomador();
                l_info.Tomador.IdentificacaoTomador.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // Fills the choice only when exactly one of Cnpj or Cpf is present. With both
                // present or neither, the choice stays empty.
                if (nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Cnpj != null && nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Cpf == null)
                {
                    l_info.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                    l_info.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Cnpj;
                }
                else if (nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Cnpj == null && nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Cpf != null)
                {
                    l_info.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cpf;
                    l_info.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrig.TomadorServico.IdentificacaoTomador.CpfCnpj.Cpf;
                }
                // The registration and company name are copied even when the CpfCnpj choice was
                // left empty.
                l_info.Tomador.IdentificacaoTomador.InscricaoMunicipal = nfseOrig.TomadorServico.IdentificacaoTomador.InscricaoMunicipal;
                l_info.Tomador.RazaoSocial = nfseOrig.TomadorServico.RazaoSocial;
                if (nfseOrig.TomadorServico.Endereco != null)
                {
                    l_info.Tomador.Endereco = new nfsetipos.tcEndereco();
                    l_info.Tomador.Endereco.Endereco = nfseOrig.TomadorServico.Endereco.Endereco;
                    l_info.Tomador.Endereco.Numero = nfseOrig.TomadorServico.Endereco.Numero;
                    l_info.Tomador.Endereco.Complemento = nfseOrig.TomadorServico.Endereco.Complemento;
                    l_info.Tomador.Endereco.Bairro = nfseOrig.TomadorServico.Endereco.Bairro;
                    // Endereco is non-null inside this block, so the flag is always true.
                    l_info.Tomador.Endereco.CodigoMunicipioSpecified = nfseOrig.TomadorServico.Endereco == null ? false : true;
                    l_info.Tomador.Endereco.CodigoMunicipio = nfseOrig.TomadorServico.Endereco.CodigoMunicipio;
                    l_info.Tomador.Endereco.Uf = nfseOrig.TomadorServico.Endereco.Uf;
                    l_info.Tomador.Endereco.CodigoPaisSpecified = false;
                    // Same padding as the provider's CEP: 1310100 becomes "01310100". With
                    // CepSpecified false, Cep is null.
                    l_info.Tomador.Endereco.Cep = nfseOrig.TomadorServico.Endereco.CepSpecified ? nfseOrig.TomadorServico.Endereco.Cep.ToString("00000000") : null;
                }
                // Contact is optional, so without it l_info.Tomador.Contato stays null.
                if (nfseOrig.TomadorServico.Contato != null)
                {
                    l_info.Tomador.Contato = new nfsetipos.tcContato();
                    l_info.Tomador.Contato.Email = nfseOrig.TomadorServico.Contato.Email;
                    l_info.Tomador.Contato.Telefone = nfseOrig.TomadorServico.Contato.Telefone;
                }
            }

            // CpfCnpj of the intermediary is dereferenced without a test, so an intermediary
            // without it throws.
            if (nfseOrig.IntermediarioServico != null)
            {
                l_info.Intermediario = new nfsetipos.tcDadosIntermediario();
                l_info.Intermediario.IdentificacaoIntermediario = new nfsetipos.tcIdentificacaoIntermediario();
                l_info.Intermediario.IdentificacaoIntermediario.CpfCnpj = new nfsetipos.tcCpfCnpj();
                // Uses the same exactly-one-of rule as for the recipient.
                if (nfseOrig.IntermediarioServico.CpfCnpj.Cnpj != null && nfseOrig.IntermediarioServico.CpfCnpj.Cpf == null)
                {
                    l_info.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                    l_info.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = nfseOrig.IntermediarioServico.CpfCnpj.Cnpj;
                }
                else if (nfseOrig.IntermediarioServico.CpfCnpj.Cnpj == null && nfseOrig.IntermediarioServico.CpfCnpj.Cpf != null)
                {
                    l_info.Intermediario.IdentificacaoIntermediario.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cpf;
                    l_info.Intermediario.IdentificacaoIntermediario.CpfCnpj.Item = nfseOrig.IntermediarioServico.CpfCnpj.Cpf;
                }
                l_info.Intermediario.IdentificacaoIntermediario.InscricaoMunicipal = nfseOrig.IntermediarioServico.InscricaoMunicipal;
                l_info.Intermediario.RazaoSocial = nfseOrig.IntermediarioServico.RazaoSocial;
            }

            // Construction data and the special tax regime are not carried back. The regime sent
            // by ConverteEnviarLoteRpsEnvio is marked unspecified here.
            l_info.ConstrucaoCivil = null;
            l_info.RegimeEspecialTributacaoSpecified = false;
            l_info.OptanteSimplesNacional = nfseOrig.OptanteSimplesNacional;
            // The municipal IncentivadorCultural flag goes back into IncentivoFiscal, which
            // reverses the send mapping.
            l_info.IncentivoFiscal = nfseOrig.IncentivadorCultural;
    }

        /// <summary>
        /// Appends ",00" when the value's text in the pt-BR culture has no comma, then parses it
        /// back in that culture, whatever the thread's culture: 150 becomes 150.00, so the scale
        /// is 2. Values that already show a comma come back unchanged.
        /// </summary>
        public static decimal incluidecimal(decimal valor)
        {
            // The pt-BR culture uses a comma as its decimal separator, so a comma in the text
            // means the value already has a fractional part.
            var l_cultura = CultureInfo.GetCultureInfo("pt-BR");
            // Example: 12.5 prints as "12,5", contains a comma and is returned with one decimal. 0
            // prints as "0" and becomes 0.00, and -3 becomes -3.00.
            if (!valor.ToString(l_cultura).Contains(","))
            {
                // Parsing "150,00" in pt-BR keeps the trailing zeros, because decimal stores its
                // scale. That is how the result gets two places without changing its value.
                return Convert.ToDecimal(valor.ToString(l_cultura) + ",00", l_cultura);
            }
            else
            return valor;
        }
    }
}
