/*
 * Connects the program's nfsetipos request objects to the nfse_embras web service and turns the
 * service's replies back into the response XML the caller expects. Each of the five sending
 * methods converts its request into the nfse_embras shape, serializes it, signs it when a
 * certificate is given, validates it against nfse_embras.xsd and posts it through
 * proxy_embras.NfseWSService with the fixed CABECALHO header. The Converte* methods map objects
 * field by field. The *RespostaOrig methods and the Monta* helpers pick values out of the reply by
 * tag name and build the outgoing XML by string concatenation. After a lot is accepted,
 * converteEnviarLoteRpsRespostaOrig writes a ready-made lot-query answer under the lotes folder,
 * and BeltaroConsultarLoteRps reads it back by a key made from the provider's CpfCnpj and the
 * protocol, so the send must come before its query. Each sending method also resets the
 * process-wide ServicePointManager settings before it calls the service.
 */
using System;
using System.Text;
using System.Xml.Serialization;
using nfsetipos;
using nfsecomum;
using System.IO;
using System.Net;
using System.Xml;
using System.Security.Cryptography.X509Certificates;
using Funcoes;
using System.Web.Services;

using System.Net.Security;

namespace plugins
{
    /// <summary>
    /// Implements IPluginSolucao with constants only and no instance fields. Each call creates its
    /// own serializer, XmlDocument and service proxy, so calls share no state through the object.
    /// They do share the static ServicePointManager settings and the lotes folder on disk.
    /// </summary>
    public class plugin_embras : IPluginSolucao
    {
        /// <summary>
        /// VERSAONOVA is the value Versao hands back to the host. VERSAO is only appended to the
        /// log line each entry point writes, so log output can be matched to this build of the
        /// plugin.
        /// </summary>
        private const string VERSAONOVA = "4";
        private const string VERSAO = "v4 29/02/2020";
        /// <summary>
        /// NAMESPACE is the target namespace given to ValidadorXml.ValidaXML together with the
        /// schema file name. The literal response envelopes built later in the class repeat the
        /// same URI inline rather than reading this constant.
        /// </summary>
        private const string NAMESPACE = "http://www.abrasf.org.br/nfse.xsd";
        /// <summary>
        /// CABECALHO is passed unchanged as the first string argument of every service operation,
        /// and it declares data version 2.01 in both its attribute and its versaoDados element. The
        /// lot payload carries its own versao attribute, which the converters set separately.
        /// </summary>
        private const string CABECALHO = "<cabecalho xmlns=\"http://www.abrasf.org.br/nfse.xsd\" versao=\"2.01\"><versaoDados>2.01</versaoDados></cabecalho>";
        private const int VICOSA = 3171303;
        private const int MONTES_CLAROS = 3143302;

        /// <summary>
        /// Reports VERSAONOVA through the ref argument, not the longer VERSAO text that goes to the
        /// log.
        /// </summary>
        public void Versao(ref string versao) { versao = VERSAONOVA; }

        /// <summary>
        /// Overwrites both ref arguments with fixed strings. None of the sending methods reads
        /// them: each one posts to the url parameter it is given.
        /// </summary>
        public void RetornaURLs(ref string producao,
                                ref string homologacao)
        {
            producao = "LINK DE PRODUCAO";
            homologacao = "LINK DE HOMOLOGACAO";
        }

        /// <summary>
        /// Installed as ServicePointManager.ServerCertificateValidationCallback, which is static,
        /// so once any sending method has run it applies to every later HTTPS connection in the
        /// process. It logs the certificate name and accepts the server only when SslPolicyErrors
        /// is exactly None. A name mismatch or a broken chain makes the TLS handshake fail.
        /// </summary>
        private static bool ValidaCertificado(object sender, X509Certificate certificate, X509Chain chain, SslPolicyErrors
        sslPolicyErrors)
        {
            Log.WriteLine("Validando certificado: " + certificate.GetName());
            return sslPolicyErrors == SslPolicyErrors.None;
        }

        /// <summary>
        /// Sends a lot of RPS. It builds the version 2.02 request, serializes and adjusts it, signs
        /// each declaration and then the lot, validates it and calls RecepcionarLoteRpsSincrono. It
        /// then hands the raw reply and the original request to converteEnviarLoteRpsRespostaOrig.
        /// That method writes the result into resposta and may store a lot-query file for later use
        /// by BeltaroConsultarLoteRps.
        /// </summary>
        public void BeltaroEnviarLoteRps(nfsetipos.BeltaroEnviarLoteRpsEnvio envio,
                                      string url,
                                      X509Certificate2 certificado, ref string resposta)
        {

            Log.WriteLine("plugin_embras BeltaroEnviarLoteRps " + VERSAO);


            // The synchronous-request converter is used here rather than
            // ConverteEnviarLoteRpsEnvio. It sets versao 2.02 and applies the ImTomadorMunicipio
            // configuration rule to the tomador's municipal registration.
            nfse_embras.EnviarLoteRpsSincronoEnvio envioNovo = ConverteEnviarLoteRpsSincronoEnvio(envio);

            // 512000 is only the starting capacity of the MemoryStream, and the stream grows as
            // needed. The pattern that follows is: serialize, rewind, copy every byte into an
            // array, and decode the array as UTF-8 into a string that can be edited as text.
            Stream stream = new MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer serializerEnvio = new System.Xml.Serialization.XmlSerializer(typeof(nfse_embras.EnviarLoteRpsSincronoEnvio));
            serializerEnvio.Serialize(stream, envioNovo);
            // Serialization leaves the stream position at the end. Without the rewind, Read would
            // copy nothing and the decoded XML would be empty.
            stream.Seek(0, SeekOrigin.Begin);
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, (int)stream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(b);
            Log.WriteLine("ENVIO convertido\r\n" + xml);
            // Strips the xsi and xsd namespace declarations that XmlSerializer adds to the root.
            // The match is exact, including the single space between the two declarations, so if
            // the serializer's output changes this replace silently does nothing and the
            // declarations stay in the signed payload.
            xml = xml.Replace("xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\"", "");
            // Prefixes the lot Id with IdLote, so an Id of 123 is sent as IdLote123. This happens
            // on the text before LoadXml and signing, so the signature's reference uses the
            // prefixed value. It is a plain text replace, so it changes every occurrence of the
            // pattern, not only the root lot element.
            xml = xml.Replace("LoteRps Id=\"", "LoteRps Id=\"IdLote");

            XmlDocument doc = new XmlDocument();
            doc.LoadXml(xml);

            // With a null certificate the lot is neither signed nor logged as signed, but it is
            // still validated and sent unsigned.
            if (certificado != null)
            {
                Log.WriteLine("certificado versao: " + certificado.Version);
                Log.WriteLine("certificado expira: " + certificado.GetExpirationDateString());

                // The InfDeclaracaoPrestacaoServico elements are signed before LoteRps because
                // they sit inside the lot. Any change inside LoteRps made after the lot signature
                // is computed would no longer match that signature, so this order must stay.
                AssinadorXml.AssinaXML(certificado, "InfDeclaracaoPrestacaoServico", "Id", null, ref doc);
                AssinadorXml.AssinaXML(certificado, "LoteRps", "Id", null, ref doc);
            }

            // The string is taken again from the document so that the text sent carries the
            // signature elements the signer added. The earlier xml value holds only the unsigned
            // text.
            xml = doc.OuterXml;

            Log.WriteLine("ENVIO assinado\r\n" + xml);

            // Validation runs on the final document, after signing, so the schema check covers
            // exactly what is sent, signatures included.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_embras.xsd", doc);

            proxy_embras.NfseWSService serv = new proxy_embras.NfseWSService();
            serv.Url = url;
            // Both settings are static and affect every later request in the process, which is why
            // each sending method sets them again before calling. Turning off Expect100Continue
            // makes the request body go out at once instead of waiting for a 100-continue reply.
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            // StartsWith("https") decides whether the client certificate is attached. A URL
            // written in upper case, or one with leading spaces, would be sent without a client
            // certificate.
            if (url.StartsWith("https"))
            {
                serv.ClientCertificates.Add(certificado);
            }

            string respPref = "";
            // The operation takes the header and the payload as two strings and returns the
            // service's reply as one XML string. Nothing in this method catches an exception
            // raised during the call.
            respPref = serv.RecepcionarLoteRpsSincrono(CABECALHO, xml);
            Log.WriteLine("RESPOSTA\r\n" + respPref);

            // The original request is passed on because the protocol and the stored file name come
            // from its ComplementoRps and lot CpfCnpj, not from the reply.
            resposta = converteEnviarLoteRpsRespostaOrig(respPref, envio);
        }


        /// <summary>
        /// Does not contact the service. It logs and returns the text from
        /// Rotinas.OperacaoNaoImplementada, and tentativas and intervalo are not read.
        /// </summary>
        public void BeltaroEnviarLoteRpsSincrono(nfsetipos.BeltaroEnviarLoteRpsEnvio envio,
                                      string url,
                                      X509Certificate2 certificado, int tentativas, int intervalo, ref string resposta)
        {

            Log.WriteLine("plugin_embras BeltaroEnviarLoteRpsSincrono " + VERSAO);

            resposta = Rotinas.OperacaoNaoImplementada("EnviarLoteRpsSincrono");
        }

        /// <summary>
        /// Queries a lot. The request is converted, serialized and validated but not signed, and
        /// the proxy is prepared as in the other senders. The reply text comes either from the file
        /// stored by converteEnviarLoteRpsRespostaOrig or from ConsultarLoteRps, and it is turned
        /// into the caller's XML by ConverteConsultarLoteRpsRespostaOrig.
        /// </summary>
        public void BeltaroConsultarLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio,
                                         string url,
                                         X509Certificate2 certificado,
                                         ref string resposta)
        {
            Log.WriteLine("plugin_embras BeltaroConsultarLoteRps " + VERSAO);
            nfse_embras.ConsultarLoteRpsEnvio novoEnvio = ConverteConsultarLoteRpsEnvio(envio);

            Stream stream = new MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer serializerEnvio = new System.Xml.Serialization.XmlSerializer(typeof(nfse_embras.ConsultarLoteRpsEnvio));
            serializerEnvio.Serialize(stream, novoEnvio);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, (int)stream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(b);
            Log.WriteLine("ENVIO convertido\r\n" + xml);
            XmlDocument doc = new XmlDocument();

            doc.LoadXml(xml);

            // Lot queries are validated without any signature step. The certificate parameter is
            // used only as the HTTPS client certificate.
            ValidadorXml.ValidaXML(NAMESPACE, "nfse_embras.xsd", doc);

            proxy_embras.NfseWSService serv = new proxy_embras.NfseWSService();
            serv.Url = url;

            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;

            if (url.StartsWith("https"))
            {
                serv.ClientCertificates.Add(certificado);
            }

            string respPref = "";
            // The protocol handed back by converteEnviarLoteRpsRespostaOrig has the form RPS
            // number, a dot, then series. The file name read is the provider CpfCnpj, a dot, and
            // that protocol: CpfCnpj 12345678000199 with protocol 15.E reads
            // lotes/12345678000199.15.E. That is the file GravaRetornoConsultarLote wrote when the
            // number and series in the service's reply were 15 and E.
            string[] strNumeroLote = envio.ConsultarLoteRpsEnvio.Protocolo.Split(Convert.ToChar("."));
            if (strNumeroLote.Length >= 1)
                respPref = BuscaNotaPorProtocolo(envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item + "." + envio.ConsultarLoteRpsEnvio.Protocolo);
            else
            {
                // Live query path. It posts the serialized request with the common header through
                // the ConsultarLoteRps operation.
                respPref = serv.ConsultarLoteRps(CABECALHO, xml);
            }
            Log.WriteLine("RESPOSTA\r\n" + respPref);
            // If the stored file is missing, BuscaNotaPorProtocolo returns an empty string. Both
            // parse attempts in ConverteConsultarLoteRpsRespostaOrig then fail, and the caller
            // receives Situacao 1 with an E99 message instead of an exception.
            resposta = ConverteConsultarLoteRpsRespostaOrig(respPref, envio);
        }

        /// <summary>
        /// Queries an NFS-e by RPS identification. The request is serialized, validated without
        /// signing and sent to ConsultarNfsePorRps, and ConverteConsultarNfseRpsRespostaOrig
        /// rebuilds the reply as either a CompNfse or a message list.
        /// </summary>
        public void BeltaroConsultarNfseRps(nfsetipos.BeltaroConsultarNfseRpsEnvio envio,
                                         string url,
                                         X509Certificate2 certificado,
                                         ref string resposta)
        {
            Log.WriteLine("plugin_embras BeltaroConsultarNfseRps " + VERSAO);

            nfse_embras.ConsultarNfseRpsEnvio novoEnvio = ConverteConsultarNfseRpsEnvio(envio);

            Stream stream = new MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer serializerEnvio = new System.Xml.Serialization.XmlSerializer(typeof(nfse_embras.ConsultarNfseRpsEnvio));
            serializerEnvio.Serialize(stream, novoEnvio);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, (int)stream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(b);
            Log.WriteLine("ENVIO convertido\r\n" + xml);
            XmlDocument doc = new XmlDocument();

            doc.LoadXml(xml);

            ValidadorXml.ValidaXML(NAMESPACE, "nfse_embras.xsd", doc);

            proxy_embras.NfseWSService serv = new proxy_embras.NfseWSService();
            serv.Url = url;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            if (url.StartsWith("https"))
            {
                serv.ClientCertificates.Add(certificado);
            }

            // The reply is used only as text. It is never deserialized into nfse_embras types, so
            // its layout matters only to the tag-name lookups in the converter.
            string respPref = serv.ConsultarNfsePorRps(CABECALHO, xml);
            Log.WriteLine("RESPOSTA\r\n" + respPref);

            resposta = ConverteConsultarNfseRpsRespostaOrig(respPref, envio);

            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);
        }

        /// <summary>
        /// Queries NFS-e by number range. The range numbers lose their first five characters in
        /// ConverteConsultarNfseEnvio. The reply is reduced by converteConsultarNfseRespostaOrig to
        /// a single NFS-e or to a message list.
        /// </summary>
        public void BeltaroConsultarNfse(nfsetipos.BeltaroConsultarNfseEnvio envio,
                                      string url,
                                      X509Certificate2 certificado,
                                      ref string resposta)
        {
            Log.WriteLine("plugin_embras BeltaroConsultarNfse " + VERSAO);

            // BuscaChaveConfigurador is looked up by the provider's CpfCnpj, and its result is
            // passed to the converter as the CodigoMunicipio argument.
            string chaveCidade = Funcoes.FunGenericas.BuscaChaveConfigurador(envio.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item);

            nfse_embras.ConsultarNfseFaixaEnvio novoEnvio = ConverteConsultarNfseEnvio(envio, chaveCidade);

            Stream stream = new MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer serializerEnvio = new System.Xml.Serialization.XmlSerializer(typeof(nfse_embras.ConsultarNfseFaixaEnvio));
            serializerEnvio.Serialize(stream, novoEnvio);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, (int)stream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(b);
            Log.WriteLine("ENVIO convertido\r\n" + xml);
            XmlDocument doc = new XmlDocument();

            doc.LoadXml(xml);

            ValidadorXml.ValidaXML(NAMESPACE, "nfse_embras.xsd", doc);

            proxy_embras.NfseWSService serv = new proxy_embras.NfseWSService();
            serv.Url = url;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            if (url.StartsWith("https"))
            {
                serv.ClientCertificates.Add(certificado);
            }

            // ConsultarNfsePorFaixa receives the same fixed header as every other operation.
            string respPref = serv.ConsultarNfsePorFaixa(CABECALHO, xml);

            Log.WriteLine("RESPOSTA\r\n" + respPref);
            resposta = converteConsultarNfseRespostaOrig(respPref, envio);
        }

        /// <summary>
        /// Cancels an NFS-e. Unlike the other entry points, it deserializes the reply into
        /// nfse_embras.CancelarNfseResposta, converts that object with ConverteCancelarNfseResposta
        /// and serializes the nfsetipos result back into the string returned. A reply whose root
        /// does not match the type makes Deserialize throw, and nothing here catches it.
        /// </summary>
        public void BeltaroCancelarNfse(nfsetipos.BeltaroCancelarNfseEnvio envio,
                                     string url,
                                     X509Certificate2 certificado, ref string resposta)
        {

            Log.WriteLine("plugin_embras BeltaroCancelarNfse " + VERSAO);

            nfse_embras.CancelarNfseEnvio novoEnvio = ConverteCancelarNfseEnvio(envio);

            Stream stream = new MemoryStream(512000);
            System.Xml.Serialization.XmlSerializer serializerEnvio = new System.Xml.Serialization.XmlSerializer(typeof(nfse_embras.CancelarNfseEnvio));
            serializerEnvio.Serialize(stream, novoEnvio);
            stream.Seek(0, SeekOrigin.Begin);
            byte[] b = new byte[stream.Length];
            stream.Read(b, 0, (int)stream.Length);
            string xml = System.Text.Encoding.UTF8.GetString(b);
            Log.WriteLine("ENVIO convertido\r\n" + xml);
            XmlDocument doc = new XmlDocument();

            doc.LoadXml(xml);

            if (certificado != null)
            {
                // Only InfPedidoCancelamento is signed. When no certificate is given, xml keeps
                // the unsigned text, and that is what the next log line labelled as signed prints
                // and what is sent.
                AssinadorXml.AssinaXML(certificado, "InfPedidoCancelamento", "Id", null, ref doc);
                xml = doc.OuterXml;
            }

            Log.WriteLine("ENVIO assinado\r\n" + xml);

            ValidadorXml.ValidaXML(NAMESPACE, "nfse_embras.xsd", doc);

            proxy_embras.NfseWSService serv = new proxy_embras.NfseWSService();
            serv.Url = url;
            ServicePointManager.Expect100Continue = false;
            ServicePointManager.SecurityProtocol = SecurityProtocolType.Ssl3 | SecurityProtocolType.Tls | SecurityProtocolType.Tls11 | SecurityProtocolType.Tls12;
            ServicePointManager.ServerCertificateValidationCallback = ValidaCertificado;
            if (url.StartsWith("https"))
            {
                serv.ClientCertificates.Add(certificado);
            }

            string respPref = serv.CancelarNfse(CABECALHO, xml);
            Log.WriteLine("RESPOSTA\r\n" + respPref);

            // The reply string is encoded back to UTF-8 bytes and rewound so XmlSerializer can
            // read it from the start. The stream variable is replaced, not reused, so the earlier
            // request bytes are not mixed in.
            stream = new MemoryStream(512000);
            byte[] barray = System.Text.Encoding.UTF8.GetBytes(respPref);
            stream.Write(barray, 0, barray.Length);
            stream.Seek(0, SeekOrigin.Begin);

            XmlSerializer serializerOrig = new XmlSerializer(typeof(nfse_embras.CancelarNfseResposta));
            nfse_embras.CancelarNfseResposta respPre = ((nfse_embras.CancelarNfseResposta)serializerOrig.Deserialize(stream));

            // The raw reply text is passed as well because, when the reply holds a message array,
            // ConverteCancelarNfseResposta reads the messages from the XML text instead of from
            // the deserialized object.
            nfsetipos.CancelarNfseResposta resp = ConverteCancelarNfseResposta(respPre, respPref);

            stream = new MemoryStream(512000);

            // The serializerEnvio variable is reassigned to the nfsetipos response type. From here
            // on it serializes the answer, not the request.
            serializerEnvio = new XmlSerializer(typeof(nfsetipos.CancelarNfseResposta));

            serializerEnvio.Serialize(stream, resp);


            // Rewound before reading for the same reason as on the request side: without it the
            // copied array would be empty.
            stream.Seek(0, SeekOrigin.Begin);
            b = new byte[stream.Length];
            stream.Read(b, 0, (int)stream.Length);

            resposta = System.Text.Encoding.UTF8.GetString(b);

            Log.WriteLine("RESPOSTA convertida\r\n" + resposta);

        }

        /// <summary>
        /// Returns the not-implemented text from Rotinas without building any request.
        /// </summary>
        private string ConsultarSituacaoLoteRps(nfsetipos.BeltaroConsultarLoteRpsEnvio envio,
                                                string url,
                                                X509Certificate2 certificado)
        {
            return Rotinas.OperacaoNaoImplementada(
                "ConsultarSituacaoLoteRps");
        }


        #region Conversão


        /// <summary>
        /// Maps a lot request from the nfsetipos shape to nfse_embras with versao 2.01. It differs
        /// from ConverteEnviarLoteRpsSincronoEnvio only in that version and in copying the
        /// tomador's municipal registration whenever an identification is present, without checking
        /// any configuration. Source lists indexed by i must have at least QuantidadeRps entries.
        /// </summary>
        public nfse_embras.EnviarLoteRpsEnvio ConverteEnviarLoteRpsEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_embras.EnviarLoteRpsEnvio enviarLoteRpsEnvio =
                new nfse_embras.EnviarLoteRpsEnvio();

            #region enviarLoteRpsEnvio.LoteRps

            enviarLoteRpsEnvio.LoteRps = new nfse_embras.tcLoteRps();

            enviarLoteRpsEnvio.LoteRps.Id =
                orig.EnviarLoteRpsEnvio.LoteRps.Id;

            enviarLoteRpsEnvio.LoteRps.versao = "2.01";

            enviarLoteRpsEnvio.LoteRps.NumeroLote =
                orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;

            enviarLoteRpsEnvio.LoteRps.CpfCnpj = new nfse_embras.tcCpfCnpj();
            // Any choice other than Cnpj becomes Cpf. The unqualified ItemChoiceType is the
            // nfsetipos enum, and casting it to nfse_embras.ItemChoiceType keeps the numeric
            // value, so the mapping depends on the two enums using the same numbers for Cnpj and
            // Cpf.
            enviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName =
                (nfse_embras.ItemChoiceType)((orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
            enviarLoteRpsEnvio.LoteRps.CpfCnpj.Item =
                orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;

            enviarLoteRpsEnvio.LoteRps.InscricaoMunicipal =
                orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;

            enviarLoteRpsEnvio.LoteRps.QuantidadeRps =
                orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;

            #region enviarLoteRpsEnvio.LoteRps.ListaRps

            // The array length and the loop bound both come from QuantidadeRps, not from the
            // source list's length. A count larger than the source ListaRps throws
            // IndexOutOfRangeException, and a smaller count silently drops the extra RPS.
            enviarLoteRpsEnvio.LoteRps.ListaRps =
                new nfse_embras.tcDeclaracaoPrestacaoServico[enviarLoteRpsEnvio.LoteRps.QuantidadeRps];

            for (int i = 0;
                i < enviarLoteRpsEnvio.LoteRps.QuantidadeRps;
                i++)
            {


                enviarLoteRpsEnvio.LoteRps.ListaRps[i] =
                    new nfse_embras.tcDeclaracaoPrestacaoServico();
                enviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico =
                    new nfse_embras.tcInfDeclaracaoPrestacaoServico();

                nfse_embras.tcInfDeclaracaoPrestacaoServico ListaRps =
                    enviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico ListaRpsOrig =
                    orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                ListaRps.Rps =
                    new nfse_embras.tcInfRps();
                nfse_embras.tcInfRps Rps =
                    ListaRps.Rps;
                nfsetipos.tcInfRps RpsOrig =
                    ListaRpsOrig.Rps;

                ListaRps.Competencia = ListaRpsOrig.Competencia;


                ListaRps.Servico =
                            new nfse_embras.tcDadosServico();
                nfse_embras.tcDadosServico Servico =
                    ListaRps.Servico;
                nfsetipos.tcDadosServico ServicoOrig =
                    ListaRpsOrig.Servico;

                // The declaration's Id attribute reuses the RPS Id. This is the attribute the
                // signer references when it signs InfDeclaracaoPrestacaoServico, so it must be
                // unique within the lot.
                ListaRps.Id
                    = RpsOrig.Id; //Mesmo ID do RPS.

                Rps.IdentificacaoRps =
                            new nfse_embras.tcIdentificacaoRps();
                Rps.IdentificacaoRps.Numero =
                    RpsOrig.IdentificacaoRps.Numero;
                Rps.IdentificacaoRps.Serie =
                    RpsOrig.IdentificacaoRps.Serie;
                Rps.IdentificacaoRps.Tipo =
                    RpsOrig.IdentificacaoRps.Tipo;

                Rps.DataEmissao =
                    RpsOrig.DataEmissao;

                Rps.Status =
                    RpsOrig.Status;

                // Substitution data is not forwarded: the outgoing RPS always states no replaced
                // RPS, whatever the source holds.
                Rps.RpsSubstituido = null;


                #region Servico

                #region Valores



                Servico.Valores =
                    new nfse_embras.tcValoresDeclaracaoServico();
                nfse_embras.tcValoresDeclaracaoServico Valores =
                    Servico.Valores;
                nfsetipos.tcValoresDeclaracaoServico
                    ValoresOrig = ServicoOrig.Valores;

                ListaRps.RegimeEspecialTributacaoSpecified =
                            ListaRpsOrig.RegimeEspecialTributacaoSpecified;
                ListaRps.RegimeEspecialTributacao =
                    ListaRpsOrig.RegimeEspecialTributacao;

                ListaRps.OptanteSimplesNacional =
                    ListaRpsOrig.OptanteSimplesNacional;
                ListaRps.IncentivoFiscal =
                    ListaRpsOrig.IncentivoFiscal;


                // Each amount is copied together with its Specified flag. XmlSerializer writes a
                // value-type element only when its companion Specified flag is true, so a value
                // copied with a false flag is left out of the XML.
                Valores.ValorServicos = ValoresOrig.ValorServicos;
                Valores.ValorDeducoes = ValoresOrig.ValorDeducoes;
                Valores.ValorDeducoesSpecified = ValoresOrig.ValorDeducoesSpecified;
                Valores.ValorPis = ValoresOrig.ValorPis;
                Valores.ValorPisSpecified = ValoresOrig.ValorPisSpecified;
                Valores.ValorCofins = ValoresOrig.ValorCofins;
                Valores.ValorCofinsSpecified = ValoresOrig.ValorCofinsSpecified;
                Valores.ValorInss = ValoresOrig.ValorInss;
                Valores.ValorInssSpecified = ValoresOrig.ValorInssSpecified;
                Valores.ValorIr = ValoresOrig.ValorIr;
                Valores.ValorIrSpecified = ValoresOrig.ValorIrSpecified;
                Valores.ValorCsll = ValoresOrig.ValorCsll;
                Valores.ValorCsllSpecified = ValoresOrig.ValorCsllSpecified;

                Valores.OutrasRetencoes = ValoresOrig.OutrasRetencoes;
                Valores.OutrasRetencoesSpecified = ValoresOrig.OutrasRetencoesSpecified;
                Valores.ValorIss = ValoresOrig.ValorIss;
                Valores.ValorIssSpecified = ValoresOrig.ValorIssSpecified;
                Valores.Aliquota = ValoresOrig.Aliquota;
                Valores.AliquotaSpecified = ValoresOrig.AliquotaSpecified;

                Valores.DescontoIncondicionado = ValoresOrig.DescontoIncondicionado;
                Valores.DescontoIncondicionadoSpecified = ValoresOrig.DescontoIncondicionadoSpecified;
                Valores.DescontoCondicionado = ValoresOrig.DescontoCondicionado;
                Valores.DescontoCondicionadoSpecified = ValoresOrig.DescontoCondicionadoSpecified;

                #endregion

                Servico.IssRetido =
                            ValoresOrig.IssRetido;


                // When IssRetido is 1, ResponsavelRetencao is set to 1 and marked specified. For
                // any other IssRetido value the flag stays false and the element is omitted.
                if (Servico.IssRetido == 1)
                {
                    Servico.ResponsavelRetencao = 1;
                    Servico.ResponsavelRetencaoSpecified = true;
                }

                Servico.ItemListaServico =
                            ServicoOrig.ItemListaServico;
                Servico.CodigoCnaeSpecified =
                            ServicoOrig.CodigoCnaeSpecified;
                Servico.CodigoCnae =
                    ServicoOrig.CodigoCnae;

                Servico.CodigoTributacaoMunicipio =
                    ServicoOrig.CodigoTributacaoMunicipio;

                Servico.Discriminacao =
                    ServicoOrig.Discriminacao;

                Servico.CodigoMunicipio =
                                ServicoOrig.CodigoMunicipio;

                // A null source country becomes "1058". Servico.CodigoPais is therefore never null
                // after this point, and the tomador address check further down can call Trim on
                // it.
                if (ServicoOrig.CodigoPais != null)
                    Servico.CodigoPais = ServicoOrig.CodigoPais;
                else
                    Servico.CodigoPais = "1058";


                Servico.ExigibilidadeISS =
                    ServicoOrig.ExigibilidadeISS;

                Servico.MunicipioIncidenciaSpecified = false;

                // Only ExigibilidadeISS values 1, 6 and 7 emit MunicipioIncidencia, filled with
                // the service municipality. For example, a value of 3 leaves the flag false, so
                // the element is not written.
                if (ServicoOrig.ExigibilidadeISS == 1 || ServicoOrig.ExigibilidadeISS == 6 || ServicoOrig.ExigibilidadeISS == 7)
                {
                    Servico.MunicipioIncidenciaSpecified = true;
                    Servico.MunicipioIncidencia = ServicoOrig.CodigoMunicipio;
                }

                Servico.NumeroProcesso =
                    ServicoOrig.NumeroProcesso;



                #endregion

                #region Prestador

                ListaRps.Prestador =
                    new nfse_embras.tcIdentificacaoPrestador();

                ListaRps.Prestador.CpfCnpj =
                    new nfse_embras.tcCpfCnpj();
                ListaRps.Prestador.CpfCnpj.ItemElementName =
                    (nfse_embras.ItemChoiceType)((ListaRpsOrig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
                ListaRps.Prestador.CpfCnpj.Item =
                    ListaRpsOrig.Prestador.CpfCnpj.Item;

                ListaRps.Prestador.InscricaoMunicipal =
                    ListaRpsOrig.Prestador.InscricaoMunicipal;



                #endregion

                #region Tomador



                ListaRps.Tomador = new nfse_embras.tcDadosTomador();
                nfse_embras.tcDadosTomador TomadorDest = ListaRps.Tomador;
                nfsetipos.tcDadosTomador TomadorOrig = ListaRpsOrig.Tomador;


                // The tomador identification and its CpfCnpj are created only when present in the
                // source. The municipal registration is copied as is, even when empty.
                if (TomadorOrig.IdentificacaoTomador != null)
                {
                    TomadorDest.IdentificacaoTomador =
                        new nfse_embras.tcIdentificacaoTomador();

                    if (TomadorOrig.IdentificacaoTomador.CpfCnpj != null)
                    {
                        TomadorDest.IdentificacaoTomador.CpfCnpj =
                            new nfse_embras.tcCpfCnpj();
                        TomadorDest.IdentificacaoTomador.CpfCnpj.ItemElementName =
                            (nfse_embras.ItemChoiceType)((TomadorOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
                        TomadorDest.IdentificacaoTomador.CpfCnpj.Item =
                            TomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
                    }

                    TomadorDest.IdentificacaoTomador.InscricaoMunicipal =
                        TomadorOrig.IdentificacaoTomador.InscricaoMunicipal;
                }


                TomadorDest.RazaoSocial = TomadorOrig.RazaoSocial;


                // For ExigibilidadeISS 4, a non-null country in ComplementoServicos[i] overrides
                // the service country, so ComplementoServicos must have an entry at index i. This
                // runs before the address block, so the country test there sees the overridden
                // value.
                if (ServicoOrig.ExigibilidadeISS == 4)
                {
                    if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
                        Servico.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;

                }


                if (TomadorOrig.Endereco != null)
                {
                    TomadorDest.Endereco =
                        new nfse_embras.tcEndereco();
                    TomadorDest.Endereco.Endereco =
                        TomadorOrig.Endereco.Endereco;
                    TomadorDest.Endereco.Numero =
                        TomadorOrig.Endereco.Numero;
                    TomadorDest.Endereco.Complemento =
                        TomadorOrig.Endereco.Complemento;
                    TomadorDest.Endereco.Bairro =
                        TomadorOrig.Endereco.Bairro;
                    TomadorDest.Endereco.CodigoMunicipioSpecified =
                        TomadorOrig.Endereco.CodigoMunicipioSpecified;
                    TomadorDest.Endereco.CodigoMunicipio =
                        TomadorOrig.Endereco.CodigoMunicipio;
                    TomadorDest.Endereco.Uf =
                        TomadorOrig.Endereco.Uf;

                    // The tomador address country is filled only when the trimmed service country
                    // differs from "1058". With "1058" the address element gets no country at all.
                    if (Servico.CodigoPais.Trim() != "1058" || ((Servico.CodigoPais) == null))
                        TomadorDest.Endereco.CodigoPais = TomadorOrig.Endereco.CodigoPais.ToString();

                    TomadorDest.Endereco.Cep =
                        TomadorOrig.Endereco.Cep;


                }

                if (TomadorOrig.Contato != null)
                {
                    TomadorDest.Contato = new nfse_embras.tcContato();
                    TomadorDest.Contato.Telefone =
                        TomadorOrig.Contato.Telefone;
                    TomadorDest.Contato.Email =
                        TomadorOrig.Contato.Email;
                }


                #endregion

                // Intermediario is always cleared, so intermediary data from the source is not
                // sent.
                ListaRps.Intermediario = null;

            }

            #endregion

            #endregion

            return enviarLoteRpsEnvio;
        }

        /// <summary>
        /// Builds the lot request actually sent by BeltaroEnviarLoteRps, with versao 2.02. The
        /// field mapping is the same as in ConverteEnviarLoteRpsEnvio except for the tomador's
        /// municipal registration, which here depends on the ImTomadorMunicipio configuration and
        /// on the municipality.
        /// </summary>
        public nfse_embras.EnviarLoteRpsSincronoEnvio ConverteEnviarLoteRpsSincronoEnvio(BeltaroEnviarLoteRpsEnvio orig)
        {
            nfse_embras.EnviarLoteRpsSincronoEnvio enviarLoteRpsEnvio =
                new nfse_embras.EnviarLoteRpsSincronoEnvio();

            #region enviarLoteRpsEnvio.LoteRps

            enviarLoteRpsEnvio.LoteRps = new nfse_embras.tcLoteRps();

            enviarLoteRpsEnvio.LoteRps.Id =
                orig.EnviarLoteRpsEnvio.LoteRps.Id;

            enviarLoteRpsEnvio.LoteRps.versao = "2.02";

            enviarLoteRpsEnvio.LoteRps.NumeroLote =
                orig.EnviarLoteRpsEnvio.LoteRps.NumeroLote;

            enviarLoteRpsEnvio.LoteRps.CpfCnpj = new nfse_embras.tcCpfCnpj();
            enviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName =
                (nfse_embras.ItemChoiceType)((orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
            enviarLoteRpsEnvio.LoteRps.CpfCnpj.Item =
                orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;

            enviarLoteRpsEnvio.LoteRps.InscricaoMunicipal =
                orig.EnviarLoteRpsEnvio.LoteRps.InscricaoMunicipal;

            enviarLoteRpsEnvio.LoteRps.QuantidadeRps =
                orig.EnviarLoteRpsEnvio.LoteRps.QuantidadeRps;

            #region enviarLoteRpsEnvio.LoteRps.ListaRps

            // As in the 2.01 converter, QuantidadeRps drives both the array size and the loop, so
            // the source ListaRps and ComplementoServicos must be at least that long.
            enviarLoteRpsEnvio.LoteRps.ListaRps =
                new nfse_embras.tcDeclaracaoPrestacaoServico[enviarLoteRpsEnvio.LoteRps.QuantidadeRps];

            for (int i = 0;
                i < enviarLoteRpsEnvio.LoteRps.QuantidadeRps;
                i++)
            {


                enviarLoteRpsEnvio.LoteRps.ListaRps[i] =
                    new nfse_embras.tcDeclaracaoPrestacaoServico();
                enviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico =
                    new nfse_embras.tcInfDeclaracaoPrestacaoServico();

                nfse_embras.tcInfDeclaracaoPrestacaoServico ListaRps =
                    enviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;
                nfsetipos.tcInfDeclaracaoPrestacaoServico ListaRpsOrig =
                    orig.EnviarLoteRpsEnvio.LoteRps.ListaRps[i].InfDeclaracaoPrestacaoServico;

                ListaRps.Rps =
                    new nfse_embras.tcInfRps();
                nfse_embras.tcInfRps Rps =
                    ListaRps.Rps;
                nfsetipos.tcInfRps RpsOrig =
                    ListaRpsOrig.Rps;

                ListaRps.Competencia = ListaRpsOrig.Competencia;


                ListaRps.Servico =
                            new nfse_embras.tcDadosServico();
                nfse_embras.tcDadosServico Servico =
                    ListaRps.Servico;
                nfsetipos.tcDadosServico ServicoOrig =
                    ListaRpsOrig.Servico;

                // The declaration Id equals the RPS Id and becomes the reference target when
                // BeltaroEnviarLoteRps signs each InfDeclaracaoPrestacaoServico.
                ListaRps.Id
                    = RpsOrig.Id; //Mesmo ID do RPS.

                Rps.IdentificacaoRps =
                            new nfse_embras.tcIdentificacaoRps();
                Rps.IdentificacaoRps.Numero =
                    RpsOrig.IdentificacaoRps.Numero;
                Rps.IdentificacaoRps.Serie =
                    RpsOrig.IdentificacaoRps.Serie;
                Rps.IdentificacaoRps.Tipo =
                    RpsOrig.IdentificacaoRps.Tipo;

                Rps.DataEmissao =
                    RpsOrig.DataEmissao;

                Rps.Status =
                    RpsOrig.Status;

                Rps.RpsSubstituido = null;


                #region Servico

                #region Valores



                Servico.Valores =
                    new nfse_embras.tcValoresDeclaracaoServico();
                nfse_embras.tcValoresDeclaracaoServico Valores =
                    Servico.Valores;
                nfsetipos.tcValoresDeclaracaoServico
                    ValoresOrig = ServicoOrig.Valores;

                ListaRps.RegimeEspecialTributacaoSpecified =
                            ListaRpsOrig.RegimeEspecialTributacaoSpecified;
                ListaRps.RegimeEspecialTributacao =
                    ListaRpsOrig.RegimeEspecialTributacao;

                ListaRps.OptanteSimplesNacional =
                    ListaRpsOrig.OptanteSimplesNacional;
                ListaRps.IncentivoFiscal =
                    ListaRpsOrig.IncentivoFiscal;


                Valores.ValorServicos = ValoresOrig.ValorServicos;
                Valores.ValorDeducoes = ValoresOrig.ValorDeducoes;
                Valores.ValorDeducoesSpecified = ValoresOrig.ValorDeducoesSpecified;
                Valores.ValorPis = ValoresOrig.ValorPis;
                Valores.ValorPisSpecified = ValoresOrig.ValorPisSpecified;
                Valores.ValorCofins = ValoresOrig.ValorCofins;
                Valores.ValorCofinsSpecified = ValoresOrig.ValorCofinsSpecified;
                Valores.ValorInss = ValoresOrig.ValorInss;
                Valores.ValorInssSpecified = ValoresOrig.ValorInssSpecified;
                Valores.ValorIr = ValoresOrig.ValorIr;
                Valores.ValorIrSpecified = ValoresOrig.ValorIrSpecified;
                Valores.ValorCsll = ValoresOrig.ValorCsll;
                Valores.ValorCsllSpecified = ValoresOrig.ValorCsllSpecified;

                Valores.OutrasRetencoes = ValoresOrig.OutrasRetencoes;
                Valores.OutrasRetencoesSpecified = ValoresOrig.OutrasRetencoesSpecified;
                Valores.ValorIss = ValoresOrig.ValorIss;
                Valores.ValorIssSpecified = ValoresOrig.ValorIssSpecified;
                Valores.Aliquota = ValoresOrig.Aliquota;
                Valores.AliquotaSpecified = ValoresOrig.AliquotaSpecified;

                Valores.DescontoIncondicionado = ValoresOrig.DescontoIncondicionado;
                Valores.DescontoIncondicionadoSpecified = ValoresOrig.DescontoIncondicionadoSpecified;
                Valores.DescontoCondicionado = ValoresOrig.DescontoCondicionado;
                Valores.DescontoCondicionadoSpecified = ValoresOrig.DescontoCondicionadoSpecified;

                #endregion

                Servico.IssRetido =
                            ValoresOrig.IssRetido;


                // Same retention rule as the 2.01 converter: only IssRetido 1 produces a specified
                // ResponsavelRetencao of 1.
                if (Servico.IssRetido == 1)
                {
                    Servico.ResponsavelRetencao = 1;
                    Servico.ResponsavelRetencaoSpecified = true;
                }

                Servico.ItemListaServico =
                            ServicoOrig.ItemListaServico;
                Servico.CodigoCnaeSpecified =
                            ServicoOrig.CodigoCnaeSpecified;
                Servico.CodigoCnae =
                    ServicoOrig.CodigoCnae;

                Servico.CodigoTributacaoMunicipio =
                    ServicoOrig.CodigoTributacaoMunicipio;

                Servico.Discriminacao =
                    ServicoOrig.Discriminacao;

                Servico.CodigoMunicipio =
                                ServicoOrig.CodigoMunicipio;

                if (ServicoOrig.CodigoPais != null)
                    Servico.CodigoPais = ServicoOrig.CodigoPais;
                else
                    Servico.CodigoPais = "1058";


                Servico.ExigibilidadeISS =
                    ServicoOrig.ExigibilidadeISS;

                Servico.MunicipioIncidenciaSpecified = false;

                // MunicipioIncidencia is emitted only for ExigibilidadeISS 1, 6 or 7, and it
                // always takes the service municipality code.
                if (ServicoOrig.ExigibilidadeISS == 1 || ServicoOrig.ExigibilidadeISS == 6 || ServicoOrig.ExigibilidadeISS == 7)
                {
                    Servico.MunicipioIncidenciaSpecified = true;
                    Servico.MunicipioIncidencia = ServicoOrig.CodigoMunicipio;
                }

                Servico.NumeroProcesso =
                    ServicoOrig.NumeroProcesso;



                #endregion

                #region Prestador

                ListaRps.Prestador =
                    new nfse_embras.tcIdentificacaoPrestador();

                ListaRps.Prestador.CpfCnpj =
                    new nfse_embras.tcCpfCnpj();
                ListaRps.Prestador.CpfCnpj.ItemElementName =
                    (nfse_embras.ItemChoiceType)((ListaRpsOrig.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
                ListaRps.Prestador.CpfCnpj.Item =
                    ListaRpsOrig.Prestador.CpfCnpj.Item;

                ListaRps.Prestador.InscricaoMunicipal =
                    ListaRpsOrig.Prestador.InscricaoMunicipal;



                #endregion

                #region Tomador



                ListaRps.Tomador = new nfse_embras.tcDadosTomador();
                nfse_embras.tcDadosTomador TomadorDest = ListaRps.Tomador;
                nfsetipos.tcDadosTomador TomadorOrig = ListaRpsOrig.Tomador;


                if (TomadorOrig.IdentificacaoTomador != null)
                {
                    TomadorDest.IdentificacaoTomador =
                        new nfse_embras.tcIdentificacaoTomador();

                    if (TomadorOrig.IdentificacaoTomador.CpfCnpj != null)
                    {
                        TomadorDest.IdentificacaoTomador.CpfCnpj =
                            new nfse_embras.tcCpfCnpj();
                        TomadorDest.IdentificacaoTomador.CpfCnpj.ItemElementName =
                            (nfse_embras.ItemChoiceType)((TomadorOrig.IdentificacaoTomador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);
                        TomadorDest.IdentificacaoTomador.CpfCnpj.Item =
                            TomadorOrig.IdentificacaoTomador.CpfCnpj.Item;
                    }

                    // The configuration value is trimmed and lower-cased, so "Sim " and "SIM" both
                    // enable the rule and anything else disables it. The lookup uses the lot's
                    // CpfCnpj, not the tomador's.
                    string ImTomadorMunicipio = FunGenericas.BuscaComplementosConfigurador(orig.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item, "ImTomadorMunicipio").Trim().ToLower();

                    // The tomador's municipal registration is sent only when three things hold:
                    // the flag is sim, the tomador address municipality equals the provider's
                    // municipality from ComplementoLote, and the registration is not the empty
                    // string. For example, a tomador in another municipality has its registration
                    // left out even when the flag is sim.
                    if (ImTomadorMunicipio == "sim")
                    {
                        if (TomadorOrig.Endereco.CodigoMunicipio == orig.ComplementoLote.DadosPrestador.Endereco.CodigoMunicipio)
                        {
                            if (TomadorOrig.IdentificacaoTomador.InscricaoMunicipal != "")
                            {
                                TomadorDest.IdentificacaoTomador.InscricaoMunicipal = TomadorOrig.IdentificacaoTomador.InscricaoMunicipal;
                            }
                        }
                    }
                }


                TomadorDest.RazaoSocial = TomadorOrig.RazaoSocial;


                // For ExigibilidadeISS 4 the country from ComplementoServicos[i] replaces the
                // service country before the tomador address is filled.
                if (ServicoOrig.ExigibilidadeISS == 4)
                {
                    if (orig.ComplementoServicos[i].Servico.CodigoPais != null)
                        Servico.CodigoPais = orig.ComplementoServicos[i].Servico.CodigoPais;

                }


                if (TomadorOrig.Endereco != null)
                {
                    TomadorDest.Endereco =
                        new nfse_embras.tcEndereco();
                    TomadorDest.Endereco.Endereco =
                        TomadorOrig.Endereco.Endereco;
                    TomadorDest.Endereco.Numero =
                        TomadorOrig.Endereco.Numero;
                    TomadorDest.Endereco.Complemento =
                        TomadorOrig.Endereco.Complemento;
                    TomadorDest.Endereco.Bairro =
                        TomadorOrig.Endereco.Bairro;
                    TomadorDest.Endereco.CodigoMunicipioSpecified =
                        TomadorOrig.Endereco.CodigoMunicipioSpecified;
                    TomadorDest.Endereco.CodigoMunicipio =
                        TomadorOrig.Endereco.CodigoMunicipio;
                    TomadorDest.Endereco.Uf =
                        TomadorOrig.Endereco.Uf;

                    // The tomador address country is copied only when the service country is not
                    // "1058".
                    if (Servico.CodigoPais.Trim() != "1058" || ((Servico.CodigoPais) == null))
                        TomadorDest.Endereco.CodigoPais = TomadorOrig.Endereco.CodigoPais.ToString();

                    TomadorDest.Endereco.Cep =
                        TomadorOrig.Endereco.Cep;


                }

                if (TomadorOrig.Contato != null)
                {
                    TomadorDest.Contato = new nfse_embras.tcContato();
                    TomadorDest.Contato.Telefone =
                        TomadorOrig.Contato.Telefone;
                    TomadorDest.Contato.Email =
                        TomadorOrig.Contato.Email;
                }


                #endregion

                ListaRps.Intermediario = null;

            }

            #endregion

            #endregion

            return enviarLoteRpsEnvio;
        }

        /// <summary>
        /// Returns a new, empty nfsetipos response without reading any field of orig.
        /// </summary>
        private nfsetipos.EnviarLoteRpsResposta ConverteEnviarLoteRpsResposta(nfse_embras.EnviarLoteRpsResposta orig)
        {
            nfsetipos.EnviarLoteRpsResposta resposta =
                new nfsetipos.EnviarLoteRpsResposta();

            return resposta;
        }

        /// <summary>
        /// Copies the provider identification and the protocol unchanged. The CpfCnpj choice uses
        /// the same Cnpj-or-Cpf mapping as the lot converters.
        /// </summary>
        public nfse_embras.ConsultarLoteRpsEnvio ConverteConsultarLoteRpsEnvio(BeltaroConsultarLoteRpsEnvio orig)
        {
            nfse_embras.ConsultarLoteRpsEnvio novoEnvio =
                new nfse_embras.ConsultarLoteRpsEnvio();

            novoEnvio.Prestador =
                    new nfse_embras.tcIdentificacaoPrestador();

            novoEnvio.Prestador.CpfCnpj =
               new nfse_embras.tcCpfCnpj();
            novoEnvio.Prestador.CpfCnpj.ItemElementName =
                (nfse_embras.ItemChoiceType)((orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);

            novoEnvio.Prestador.CpfCnpj.Item =
                orig.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item;

            novoEnvio.Prestador.InscricaoMunicipal =
                orig.ConsultarLoteRpsEnvio.Prestador.InscricaoMunicipal;

            novoEnvio.Protocolo =
                orig.ConsultarLoteRpsEnvio.Protocolo;


            return novoEnvio;
        }

        /// <summary>
        /// Copies Situacao. When it is 3, it fills a lote message list by parsing the raw XML text.
        /// The type of orig.Item then picks a branch that replaces resposta.Item: a plain message
        /// list becomes an empty list, a lote list is converted object by object, and a NFS-e list
        /// keeps only its first CompNfse.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteConsultarLoteRpsResposta(nfse_embras.ConsultarLoteRpsResposta orig, string psXml)
        {

            nfsetipos.ConsultarLoteRpsResposta resposta =
                    new nfsetipos.ConsultarLoteRpsResposta();


            resposta.Situacao = orig.Situacao;

            if (resposta.Situacao == 3)
            {
                resposta.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLoteXml(psXml, ((nfsetipos.ListaMensagemRetornoLote)resposta.Item));
            }
            if (orig.Item.GetType() == typeof(nfse_embras.ListaMensagemRetorno))
            {
                resposta.Item = new nfsetipos.ListaMensagemRetorno();
            }
            else if (orig.Item.GetType() == typeof(nfse_embras.ListaMensagemRetornoLote))
            {
                resposta.Item = new nfsetipos.ListaMensagemRetornoLote();
                ConverteListaMensagemRetornoLote(((nfse_embras.ListaMensagemRetornoLote)orig.Item), ((nfsetipos.ListaMensagemRetornoLote)resposta.Item));

            }
            else if (orig.Item.GetType() == typeof(nfse_embras.ConsultarLoteRpsRespostaListaNfse))
            {
                resposta.Item = new nfsetipos.ConsultarLoteRpsRespostaListaNfse();
                // Only one CompNfse is produced, taken from listaNfseOrig.CompNfse[0], and it is
                // labelled versao 2.00 whatever the source declares.
                nfsetipos.tcCompNfse[] compNfse = new nfsetipos.tcCompNfse[1];

                compNfse[0] = new nfsetipos.tcCompNfse();

                nfse_embras.ConsultarLoteRpsRespostaListaNfse listaNfseOrig =
                        (nfse_embras.ConsultarLoteRpsRespostaListaNfse)orig.Item;

                compNfse[0].Nfse = new tcNfse();
                compNfse[0].Nfse.versao = "2.00";
                compNfse[0].Nfse.InfNfse = new tcInfNfse();


                nfse_embras.tcInfNfse nfseOrig = listaNfseOrig.CompNfse[0].Nfse.InfNfse;
                nfsetipos.tcInfNfse nfseDest = compNfse[0].Nfse.InfNfse;

                ConverteNfse(nfseOrig, nfseDest);
                ((nfsetipos.ConsultarLoteRpsRespostaListaNfse)resposta.Item).CompNfse = compNfse;
            }


            return resposta;
        }
        /// <summary>
        /// Copies the provider identification and the RPS number, series and type into the
        /// nfse_embras query. No other field is set.
        /// </summary>
        public nfse_embras.ConsultarNfseRpsEnvio ConverteConsultarNfseRpsEnvio(BeltaroConsultarNfseRpsEnvio orig)
        {
            nfse_embras.ConsultarNfseRpsEnvio novoEnvio =
                   new nfse_embras.ConsultarNfseRpsEnvio();

            novoEnvio.Prestador =
                    new nfse_embras.tcIdentificacaoPrestador();

            novoEnvio.Prestador.CpfCnpj =
               new nfse_embras.tcCpfCnpj();
            novoEnvio.Prestador.CpfCnpj.ItemElementName =
                (nfse_embras.ItemChoiceType)((orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);

            novoEnvio.Prestador.CpfCnpj.Item =
                orig.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item;

            novoEnvio.Prestador.InscricaoMunicipal =
                orig.ConsultarNfseRpsEnvio.Prestador.InscricaoMunicipal;

            novoEnvio.IdentificacaoRps =
                new nfse_embras.tcIdentificacaoRps();

            novoEnvio.IdentificacaoRps.Numero =
                orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Numero;

            novoEnvio.IdentificacaoRps.Serie =
                orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Serie;

            novoEnvio.IdentificacaoRps.Tipo =
                orig.ConsultarNfseRpsEnvio.IdentificacaoRps.Tipo;

            return novoEnvio;
        }
        /// <summary>
        /// Returns a new, empty response. Neither orig nor psXml is read.
        /// </summary>
        public nfsetipos.ConsultarNfseRpsResposta ConverteConsultarNfseRpsResposta(nfse_embras.ConsultarNfseRpsResposta orig, string psXml)
        {
            nfsetipos.ConsultarNfseRpsResposta resposta =
                    new nfsetipos.ConsultarNfseRpsResposta();

            return resposta;
        }
        /// <summary>
        /// Builds the range query. Both range numbers drop their first five characters, so ABCDE123
        /// is sent as 123. A number of exactly five characters becomes empty, and a shorter one
        /// throws ArgumentOutOfRangeException.
        /// </summary>
        public nfse_embras.ConsultarNfseFaixaEnvio ConverteConsultarNfseEnvio(BeltaroConsultarNfseEnvio orig, string CodigoMunicipio)
        {
            nfse_embras.ConsultarNfseFaixaEnvio novoEnvio =
                    new nfse_embras.ConsultarNfseFaixaEnvio();

            novoEnvio.Prestador =
                    new nfse_embras.tcIdentificacaoPrestador();

            novoEnvio.Prestador.CpfCnpj =
               new nfse_embras.tcCpfCnpj();
            novoEnvio.Prestador.CpfCnpj.ItemElementName =
                (nfse_embras.ItemChoiceType)((orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);

            novoEnvio.Prestador.CpfCnpj.Item =
                orig.ConsultarNfseFaixaEnvio.Prestador.CpfCnpj.Item;

            novoEnvio.Prestador.InscricaoMunicipal =
                orig.ConsultarNfseFaixaEnvio.Prestador.InscricaoMunicipal;

            novoEnvio.Faixa =
                new nfse_embras.ConsultarNfseFaixaEnvioFaixa();

            novoEnvio.Faixa.NumeroNfseInicial = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial.Substring(5);

            novoEnvio.Faixa.NumeroNfseFinal = orig.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseFinal.Substring(5);

            novoEnvio.Pagina =
                orig.ConsultarNfseFaixaEnvio.Pagina;

            return novoEnvio;
        }

        /// <summary>
        /// Turns a range-query reply into a ConsultarNfseFaixaResposta string. If any Numero
        /// element exists, it returns one NFS-e built from the first Numero, CodigoVerificacao and
        /// DataEmissao. Otherwise it returns the service's messages. Any exception yields a fixed
        /// E99 response and is only logged.
        /// </summary>
        public string converteConsultarNfseRespostaOrig(string respPref, nfsetipos.BeltaroConsultarNfseEnvio envio)
        {
            string resposta = "";

            try
            {
                XmlDocument xmlORIG = new XmlDocument();
                // With no resolver, LoadXml does not fetch external DTDs or entities referenced by
                // the reply.
                xmlORIG.XmlResolver = null;
                XmlNodeList respostaMensagemRetorno = null;
                XmlNodeList respostaDataEmissao = null;
                XmlNodeList respostaNfseNumero = null;
                XmlNodeList respostaNfseCodigoVerificacao = null;

                xmlORIG.LoadXml(respPref);


                //percorrendo ConsultarNfseFaixaResposta
                respostaDataEmissao = xmlORIG.GetElementsByTagName("DataEmissao", "*");
                // The "*" namespace argument matches the local name in any namespace. The first
                // Numero in document order may belong to any nested element with that name, and it
                // is the one used below.
                respostaNfseNumero = xmlORIG.GetElementsByTagName("Numero", "*");
                respostaNfseCodigoVerificacao = xmlORIG.GetElementsByTagName("CodigoVerificacao", "*");

                string msgRetWS = "";
                XmlNodeList Codigo;
                XmlNodeList Mensagem;
                XmlNodeList Correcao;
                int i;
                if (respostaNfseNumero != null && respostaNfseNumero.Count > 0)
                {
                    // The same first Numero fills both the NFS-e number and the RPS number. The
                    // series is fixed to E and the type to 1, and the first DataEmissao is reused
                    // as emission date, RPS date and competence.
                    resposta = "<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse><CompNfse><Nfse><InfNfse>" +
                                "<Numero>" + respostaNfseNumero[0].InnerText + "</Numero>" +
                                "<CodigoVerificacao>" + respostaNfseCodigoVerificacao[0].InnerText + "</CodigoVerificacao>" +

                                "<DataEmissao>" + respostaDataEmissao[0].InnerText + "</DataEmissao>" +
                                "<DeclaracaoPrestacaoServico>" +
                                "<InfDeclaracaoPrestacaoServico>" +
                                "<Rps>" +
                                "<IdentificacaoRps>" +
                                "<Numero>" + respostaNfseNumero[0].InnerText + "</Numero>" +
                                "<Serie>E</Serie>" +
                                "<Tipo>1</Tipo>" +
                                "</IdentificacaoRps>" +
                                "<DataEmissao>" + respostaDataEmissao[0].InnerText + "</DataEmissao>" +
                                "<Status>1</Status>" +
                                "</Rps>" +
                                "<Competencia>" + respostaDataEmissao[0].InnerText + "</Competencia>" +
                                "</InfDeclaracaoPrestacaoServico>" +
                                "</DeclaracaoPrestacaoServico>" +
                                "</InfNfse></Nfse></CompNfse></ListaNfse></ConsultarNfseFaixaResposta>";

                }
                else
                {
                    if (respostaNfseNumero == null || respostaNfseNumero.Count == 0)
                    {

                        respostaMensagemRetorno = xmlORIG.GetElementsByTagName("MensagemRetorno", "*");
                        // When the reply has no MensagemRetorno at all, an E999 message about an
                        // empty answer is put first. The loop that follows still adds any Codigo
                        // elements found elsewhere in the document.
                        if (respostaMensagemRetorno.Count == 0)
                        {
                            msgRetWS = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Resposta da Prefeitura retornada vazia</Mensagem><Correcao>" +
                                "Verefique se os campos enviados estão com o número corretos de caracteres a ser enviados!</Correcao></MensagemRetorno>";
                        }

                        Codigo = xmlORIG.GetElementsByTagName("Codigo", "*");
                        Mensagem = xmlORIG.GetElementsByTagName("Mensagem", "*");
                        Correcao = xmlORIG.GetElementsByTagName("Correcao", "*");

                        // Codigo, Mensagem and Correcao are matched by index. If fewer Mensagem or
                        // Correcao nodes exist than Codigo nodes, the indexer returns null, the
                        // resulting exception is caught, and the fixed E99 response is returned.
                        for (i = 0; i < Codigo.Count; i++)
                        {
                            msgRetWS += "<MensagemRetorno>" +
                                        "<Codigo>" + Codigo[i].InnerText + "</Codigo>" +
                                        "<Mensagem>" + Mensagem[i].InnerText + "</Mensagem>" +
                                        "<Correcao>" + Correcao[i].InnerText + "</Correcao>" +
                                        "</MensagemRetorno>";
                            Log.WriteLine("RESP " + msgRetWS);
                        }
                    }
                    else
                    {
                        msgRetWS = "<MensagemRetorno><Codigo>E999</Codigo><Mensagem>Lote ainda não processado.</Mensagem>" +
                            "<Correcao>Realize a Consulta do Lote mais tarde!</Correcao></MensagemRetorno>";
                    }

                    resposta = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                        "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                        "<ListaMensagemRetorno>" + msgRetWS + "</ListaMensagemRetorno></ConsultarNfseFaixaResposta>";

                }
            }
            catch (Exception ex)
            {
                // Only ex.Message goes to the log. The caller sees the generic E99 text and never
                // the exception.
                Log.WriteLine("Nota com erro 2: catch " + ex.Message);
                resposta = "<ConsultarNfseFaixaResposta xmlns:xsi=\"http://www.w3.org/2001/XMLSchema-instance\" " +
                    "xmlns:xsd=\"http://www.w3.org/2001/XMLSchema\" xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" +
                    "<ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_embras</Mensagem>" +
                    "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseFaixaResposta>";

            }
            return resposta;
        }

        /// <summary>
        /// Builds the cancellation request. The NFS-e number drops its first five characters, the
        /// same way as the range query, and CodigoCancelamento is always marked specified, so the
        /// element is written even when its value is the default.
        /// </summary>
        public nfse_embras.CancelarNfseEnvio ConverteCancelarNfseEnvio(BeltaroCancelarNfseEnvio orig)
        {
            nfse_embras.CancelarNfseEnvio novoEnvio =
                    new nfse_embras.CancelarNfseEnvio();

            novoEnvio.Pedido =
                new nfse_embras.tcPedidoCancelamento();

            novoEnvio.Pedido.InfPedidoCancelamento =
                new nfse_embras.tcInfPedidoCancelamento();

            novoEnvio.Pedido.InfPedidoCancelamento.Id =
                orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.Id;

            novoEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse =
                new nfse_embras.tcIdentificacaoNfse();

            novoEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj =
                new nfse_embras.tcCpfCnpj();
            novoEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName =
                (nfse_embras.ItemChoiceType)((orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName == nfsetipos.ItemChoiceType.Cnpj) ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf);

            novoEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item =
                orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;

            novoEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal =
                orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;

            novoEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero =
                orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.Numero.Substring(5);

            novoEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio =
                orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;

            novoEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento =
                orig.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamento;

            novoEnvio.Pedido.InfPedidoCancelamento.CodigoCancelamentoSpecified =
                true;

            return novoEnvio;
        }
        /// <summary>
        /// Converts the deserialized cancellation reply. A message array is re-read from the raw
        /// XML through ConverteListaMensagemRetorno. A tcRetCancelamento produces one
        /// NfseCancelamento labelled versao 2.00, and the response is returned with no Item when
        /// its NfseCancelamento is null.
        /// </summary>
        public nfsetipos.CancelarNfseResposta ConverteCancelarNfseResposta(nfse_embras.CancelarNfseResposta orig, string psXml)
        {
            nfsetipos.CancelarNfseResposta resposta =
                    new nfsetipos.CancelarNfseResposta();

            if (orig.Item.GetType() == typeof(nfse_embras.tcMensagemRetorno[]))
            {
                resposta.Item = new nfsetipos.ListaMensagemRetorno();
                ConverteListaMensagemRetorno(psXml, ((nfsetipos.ListaMensagemRetorno)resposta.Item));
            }

            else if (orig.Item.GetType() == typeof(nfse_embras.tcRetCancelamento))
            {
                nfse_embras.tcRetCancelamento retCancelamentoOrig =
                        (nfse_embras.tcRetCancelamento)orig.Item;

                if (retCancelamentoOrig.NfseCancelamento == null)
                    return resposta;

                nfsetipos.RetCancelamento retCancelamento = new nfsetipos.RetCancelamento();
                retCancelamento.NfseCancelamento = new nfsetipos.tcCancelamentoNfse[1];
                retCancelamento.NfseCancelamento[0] = new nfsetipos.tcCancelamentoNfse();
                retCancelamento.NfseCancelamento[0].versao = "2.00";
                nfsetipos.tcConfirmacaoCancelamento confirmaCancelamento = new nfsetipos.tcConfirmacaoCancelamento();

                nfse_embras.tcCancelamentoNfse tcCancelamentoNfse = retCancelamentoOrig.NfseCancelamento;
                nfse_embras.tcConfirmacaoCancelamento orgConfirmaCancelamento = tcCancelamentoNfse.Confirmacao;



                // The order is copied only when both Pedido and InfPedidoCancelamento are present.
                // DataHora is copied in either case, so a confirmation may carry only a timestamp.
                if (orgConfirmaCancelamento.Pedido != null && orgConfirmaCancelamento.Pedido.InfPedidoCancelamento != null)
                {
                    confirmaCancelamento.Pedido = new nfsetipos.tcPedidoCancelamento();
                    confirmaCancelamento.Pedido.InfPedidoCancelamento = new tcInfPedidoCancelamento();

                    nfsetipos.tcInfPedidoCancelamento NfseInfPedidoCancelamento = confirmaCancelamento.Pedido.InfPedidoCancelamento;
                    nfse_embras.tcInfPedidoCancelamento nfse_tcInfPedidoCancelamento = orgConfirmaCancelamento.Pedido.InfPedidoCancelamento;

                    NfseInfPedidoCancelamento.Id = nfse_tcInfPedidoCancelamento.Id;
                    NfseInfPedidoCancelamento.CodigoCancelamento = nfse_tcInfPedidoCancelamento.CodigoCancelamento;
                    NfseInfPedidoCancelamento.CodigoCancelamentoSpecified = true;

                    if (nfse_tcInfPedidoCancelamento.IdentificacaoNfse != null)
                    {
                        NfseInfPedidoCancelamento.IdentificacaoNfse = new nfsetipos.tcIdentificacaoNfse();

                        if (nfse_tcInfPedidoCancelamento.IdentificacaoNfse.CpfCnpj != null)
                        {
                            NfseInfPedidoCancelamento.IdentificacaoNfse.CpfCnpj = new nfsetipos.tcCpfCnpj();
                            // The CpfCnpj choice is always set to Cnpj, whatever element the reply
                            // used.
                            NfseInfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.ItemElementName = nfsetipos.ItemChoiceType.Cnpj;
                            NfseInfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item =
                                nfse_tcInfPedidoCancelamento.IdentificacaoNfse.CpfCnpj.Item;
                        }

                        NfseInfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal =
                            nfse_tcInfPedidoCancelamento.IdentificacaoNfse.InscricaoMunicipal;

                        NfseInfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio =
                            nfse_tcInfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio;
                        NfseInfPedidoCancelamento.IdentificacaoNfse.Numero =
                            nfse_tcInfPedidoCancelamento.IdentificacaoNfse.Numero;
                    }
                }

                confirmaCancelamento.DataHora = orgConfirmaCancelamento.DataHora;

                retCancelamento.NfseCancelamento[0].Confirmacao = confirmaCancelamento;





                resposta.Item = retCancelamento;

            }

            return resposta;
        }



        /// <summary>
        /// Object-to-object copy of the messages. A null or empty source leaves
        /// dest.MensagemRetorno untouched rather than setting it to an empty array.
        /// </summary>
        private void ConverteListaMensagemRetorno(nfse_embras.ListaMensagemRetorno orig, nfsetipos.ListaMensagemRetorno dest)
        {
            int i;
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[orig.MensagemRetorno.Length];
            for (i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
                dest.MensagemRetorno[i].Correcao = orig.MensagemRetorno[i].Correcao;
            }
        }

        /// <summary>
        /// Fills dest from every MensagemRetorno element in the raw XML, in any namespace. Each
        /// array slot is created only when a Codigo child is met, so Mensagem and Correcao must
        /// come after Codigo within each message. A message without Codigo leaves its slot null.
        /// </summary>
        private void ConverteListaMensagemRetorno(string psXmlResp, nfsetipos.ListaMensagemRetorno dest)
        {

            XmlDocument xmlDocResp = new XmlDocument();
            xmlDocResp.XmlResolver = null;
            xmlDocResp.LoadXml(psXmlResp);

            XmlNodeList nodeListMensagens = xmlDocResp.GetElementsByTagName("MensagemRetorno", "*");
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetorno[nodeListMensagens.Count];

            if (psXmlResp != null)
            {
                for (int i = 0; i < nodeListMensagens.Count; i++)
                {
                    //carrega a primeiro nodo
                    XmlNode xmlMensagem = nodeListMensagens[i];

                    //varre os elementos do nodo
                    foreach (XmlNode xmlNode in xmlMensagem.ChildNodes)
                    {
                        // Creating the entry here means a second Codigo inside the same message
                        // replaces the entry, and any Mensagem or Correcao read before it is lost.
                        if (xmlNode.LocalName.Equals("Codigo"))
                        {
                            dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetorno();
                            dest.MensagemRetorno[i].Codigo = xmlNode.InnerText;
                        }

                        if (xmlNode.LocalName.Equals("Mensagem"))
                        {
                            dest.MensagemRetorno[i].Mensagem = xmlNode.InnerText;
                        }

                        if (xmlNode.LocalName.Equals("Correcao"))
                        {
                            // Correcao defaults to a single dot and is replaced only by text
                            // longer than one character. An empty or one-character correction,
                            // such as "-", comes out as ".".
                            dest.MensagemRetorno[i].Correcao = ".";
                            if (xmlNode.InnerText.Length > 1)
                            {
                                dest.MensagemRetorno[i].Correcao = xmlNode.InnerText;
                            }
                        }

                    }
                }

            }

        }
        /// <summary>
        /// Copies each lote message with its RPS number, series and type. Every source message must
        /// carry IdentificacaoRps, otherwise the copy throws. A null or empty source leaves dest
        /// unchanged.
        /// </summary>
        private void ConverteListaMensagemRetornoLote(nfse_embras.ListaMensagemRetornoLote orig, nfsetipos.ListaMensagemRetornoLote dest)
        {
            int i;
            if (orig.MensagemRetorno == null || orig.MensagemRetorno.Length == 0) return;
            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[orig.MensagemRetorno.Length];
            for (i = 0; i < orig.MensagemRetorno.Length; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = orig.MensagemRetorno[i].IdentificacaoRps.Numero;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = orig.MensagemRetorno[i].IdentificacaoRps.Serie;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = orig.MensagemRetorno[i].IdentificacaoRps.Tipo;
                dest.MensagemRetorno[i].Codigo = orig.MensagemRetorno[i].Codigo;
                dest.MensagemRetorno[i].Mensagem = orig.MensagemRetorno[i].Mensagem;
            }
        }
        /// <summary>
        /// Copies one NFS-e from the nfse_embras shape to nfsetipos. It always clears substitution,
        /// other information, intermediary and construction data. It stops after the generating
        /// body when the source has no DeclaracaoPrestacaoServico. The jj log lines mark how far
        /// the copy got when a field is missing.
        /// </summary>
        private void ConverteNfse(nfse_embras.tcInfNfse nfseOrig, nfsetipos.tcInfNfse nfseDest)
        {
            nfseDest.Id = nfseOrig.Id;
            nfseDest.Numero = nfseOrig.Numero;
            nfseDest.CodigoVerificacao = nfseOrig.CodigoVerificacao;
            nfseDest.DataEmissao = nfseOrig.DataEmissao;
            nfseDest.NfseSubstituida = null;
            nfseDest.OutrasInformacoes = null;

            Log.WriteLine("jj1");
            if (nfseOrig.ValoresNfse != null)
            {
                nfseDest.ValoresNfse = new nfsetipos.tcValoresNfse();
                nfseDest.ValoresNfse.BaseCalculo = nfseOrig.ValoresNfse.BaseCalculo;
                nfseDest.ValoresNfse.BaseCalculoSpecified = nfseOrig.ValoresNfse.BaseCalculoSpecified;
                nfseDest.ValoresNfse.Aliquota = nfseOrig.ValoresNfse.Aliquota;
                nfseDest.ValoresNfse.AliquotaSpecified = nfseOrig.ValoresNfse.AliquotaSpecified;
                nfseDest.ValoresNfse.ValorIss = nfseOrig.ValoresNfse.ValorIss;
                nfseDest.ValoresNfse.ValorIssSpecified = nfseOrig.ValoresNfse.ValorIssSpecified;
                nfseDest.ValoresNfse.ValorLiquidoNfse = nfseOrig.ValoresNfse.ValorLiquidoNfse;
            }

            Log.WriteLine("jj2");

            nfseDest.ValorCredito = nfseOrig.ValorCredito;
            nfseDest.ValorCreditoSpecified = nfseOrig.ValorCreditoSpecified;


            // nfseOrig.PrestadorServico is read before its address is checked, so the source must
            // always contain a PrestadorServico element.
            if (nfseOrig.PrestadorServico.Endereco != null)
            {
                nfseDest.EnderecoPrestadorServico = new nfsetipos.tcEndereco();
                nfseDest.EnderecoPrestadorServico.Endereco = nfseOrig.PrestadorServico.Endereco.Endereco;
                nfseDest.EnderecoPrestadorServico.Numero = nfseOrig.PrestadorServico.Endereco.Numero;
                nfseDest.EnderecoPrestadorServico.Complemento = nfseOrig.PrestadorServico.Endereco.Complemento;
                nfseDest.EnderecoPrestadorServico.Bairro = nfseOrig.PrestadorServico.Endereco.Bairro;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipioSpecified = nfseOrig.PrestadorServico.Endereco.CodigoMunicipioSpecified;
                nfseDest.EnderecoPrestadorServico.CodigoMunicipio = nfseOrig.PrestadorServico.Endereco.CodigoMunicipio;
                nfseDest.EnderecoPrestadorServico.Uf = nfseOrig.PrestadorServico.Endereco.Uf;
                // Convert.ToInt16 turns a null country into 0, and the Specified flag is then set
                // to false so no country is written. For example, "55" gives 55 with the flag
                // true.
                nfseDest.EnderecoPrestadorServico.CodigoPais = System.Convert.ToInt16(nfseOrig.PrestadorServico.Endereco.CodigoPais);
                nfseDest.EnderecoPrestadorServico.CodigoPaisSpecified =
                    nfseDest.EnderecoPrestadorServico.CodigoPais == 0 ? false : true;
                nfseDest.EnderecoPrestadorServico.Cep = nfseOrig.PrestadorServico.Endereco.Cep;
            }

            Log.WriteLine("jj3");

            if (nfseOrig.OrgaoGerador != null)
            {
                nfseDest.OrgaoGerador = new nfsetipos.tcIdentificacaoOrgaoGerador();
                nfseDest.OrgaoGerador.CodigoMunicipio = nfseOrig.OrgaoGerador.CodigoMunicipio;
                string UF = nfseOrig.OrgaoGerador.Uf;
                // An empty generating-body UF falls back to the provider address UF. A null UF is
                // kept as null.
                if (UF == "")
                {
                    UF = nfseOrig.PrestadorServico.Endereco.Uf;
                }
                nfseDest.OrgaoGerador.Uf = UF;
            }



            Log.WriteLine("jj4");

            // With no declaration in the source, the copy ends here with only the NFS-e header,
            // values, provider address and generating body filled.
            if (nfseOrig.DeclaracaoPrestacaoServico == null)
                return;

            nfseDest.DeclaracaoPrestacaoServico = new nfsetipos.tcDeclaracaoPrestacaoServico();
            nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico =
                new nfsetipos.tcInfDeclaracaoPrestacaoServico();

            nfsetipos.tcInfDeclaracaoPrestacaoServico declaracaoDest = nfseDest.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico;


            #region InfDeclaracaoPrestacaoServico

            declaracaoDest.Rps = new tcInfRps();
            declaracaoDest.Rps.IdentificacaoRps = new tcIdentificacaoRps();

            declaracaoDest.Rps.IdentificacaoRps.Numero = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Numero;
            declaracaoDest.Rps.IdentificacaoRps.Serie = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Serie;
            declaracaoDest.Rps.IdentificacaoRps.Tipo = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.IdentificacaoRps.Tipo;
            declaracaoDest.Rps.DataEmissao = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Rps.DataEmissao;
            // The RPS status is always set to 1 rather than copied from the source.
            declaracaoDest.Rps.Status = 1;
            declaracaoDest.Rps.RpsSubstituido = null;

            declaracaoDest.Competencia = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Competencia;

            Log.WriteLine("jj5");

            if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico != null)
            {
                declaracaoDest.Servico = new tcDadosServico();

                nfse_embras.tcDadosServico nfseOrigServico = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico;
                nfsetipos.tcDadosServico nfseDestServico = declaracaoDest.Servico;

                if (nfseOrigServico.Valores != null)
                {
                    declaracaoDest.Servico.Valores = new tcValoresDeclaracaoServico();

                    nfse_embras.tcValoresDeclaracaoServico nfseOrigDeclaracao = nfseOrigServico.Valores;
                    // nfseDestServico.Valores is the object created just above, so the copies
                    // below land in declaracaoDest.Servico.Valores.
                    nfsetipos.tcValoresDeclaracaoServico nfseDestDeclaracao = nfseDestServico.Valores;

                    nfseDestDeclaracao.ValorServicos = nfseOrigDeclaracao.ValorServicos;
                    nfseDestDeclaracao.ValorDeducoesSpecified = nfseOrigDeclaracao.ValorDeducoesSpecified;
                    nfseDestDeclaracao.ValorDeducoes = nfseOrigDeclaracao.ValorDeducoes;
                    nfseDestDeclaracao.ValorPisSpecified = nfseOrigDeclaracao.ValorPisSpecified;
                    nfseDestDeclaracao.ValorPis = nfseOrigDeclaracao.ValorPis;
                    nfseDestDeclaracao.ValorCofinsSpecified = nfseOrigDeclaracao.ValorCofinsSpecified;
                    nfseDestDeclaracao.ValorCofins = nfseOrigDeclaracao.ValorCofins;
                    nfseDestDeclaracao.ValorInssSpecified = nfseOrigDeclaracao.ValorInssSpecified;
                    nfseDestDeclaracao.ValorInss = nfseOrigDeclaracao.ValorInss;
                    nfseDestDeclaracao.ValorIrSpecified = nfseOrigDeclaracao.ValorIrSpecified;
                    nfseDestDeclaracao.ValorIr = nfseOrigDeclaracao.ValorIr;
                    nfseDestDeclaracao.ValorCsllSpecified = nfseOrigDeclaracao.ValorCsllSpecified;
                    nfseDestDeclaracao.ValorCsll = nfseOrigDeclaracao.ValorCsll;
                    nfseDestDeclaracao.OutrasRetencoesSpecified = nfseOrigDeclaracao.OutrasRetencoesSpecified;
                    nfseDestDeclaracao.OutrasRetencoes = nfseOrigDeclaracao.OutrasRetencoes;
                    nfseDestDeclaracao.ValorIssSpecified = nfseOrigDeclaracao.ValorIssSpecified;
                    nfseDestDeclaracao.ValorIss = nfseOrigDeclaracao.ValorIss;
                    nfseDestDeclaracao.AliquotaSpecified = nfseOrigDeclaracao.AliquotaSpecified;
                    nfseDestDeclaracao.Aliquota = nfseOrigDeclaracao.Aliquota;
                    nfseDestDeclaracao.DescontoIncondicionadoSpecified = nfseOrigDeclaracao.DescontoIncondicionadoSpecified;
                    nfseDestDeclaracao.DescontoIncondicionado = nfseOrigDeclaracao.DescontoIncondicionado;
                    nfseDestDeclaracao.DescontoCondicionadoSpecified = nfseOrigDeclaracao.DescontoCondicionadoSpecified;
                    nfseDestDeclaracao.DescontoCondicionado = nfseOrigDeclaracao.DescontoCondicionado;
                }

                Log.WriteLine("jj7");

                nfseDestServico.IssRetido = nfseOrigServico.IssRetido;

                nfseDestServico.ResponsavelRetencaoSpecified =
                    nfseOrigServico.ResponsavelRetencaoSpecified;

                nfseDestServico.ResponsavelRetencao = nfseOrigServico.ResponsavelRetencao;


                nfseDestServico.ItemListaServico =
                    nfseOrigServico.ItemListaServico;

                nfseDestServico.CodigoCnaeSpecified =
                    nfseOrigServico.CodigoCnaeSpecified;

                nfseDestServico.CodigoCnae = nfseOrigServico.CodigoCnae;

                nfseDestServico.CodigoTributacaoMunicipio = nfseOrigServico.CodigoTributacaoMunicipio;

                nfseDestServico.Discriminacao = nfseOrigServico.Discriminacao;

                nfseDestServico.CodigoMunicipio = nfseOrigServico.CodigoMunicipio;

                nfseDestServico.CodigoPais = nfseOrigServico.CodigoPais;

                nfseDestServico.ExigibilidadeISS = nfseOrigServico.ExigibilidadeISS;

                nfseDestServico.MunicipioIncidenciaSpecified = nfseOrigServico.MunicipioIncidenciaSpecified;
                nfseDestServico.MunicipioIncidencia = nfseOrigServico.MunicipioIncidencia;
                nfseDestServico.NumeroProcesso = nfseOrigServico.NumeroProcesso;

            }


            #region Prestador

            if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Prestador != null)
            {
                declaracaoDest.Prestador = new tcIdentificacaoPrestador();
                declaracaoDest.Prestador.CpfCnpj = new tcCpfCnpj();
                // The provider's CpfCnpj is always labelled Cnpj, even if the source used Cpf.
                declaracaoDest.Prestador.CpfCnpj.ItemElementName = ItemChoiceType.Cnpj;
                declaracaoDest.Prestador.CpfCnpj.Item = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Prestador.CpfCnpj.Item;
                declaracaoDest.Prestador.InscricaoMunicipal = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Prestador.InscricaoMunicipal;
            }

            #endregion

            #region Tomador

            if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador != null)
            {
                declaracaoDest.Tomador = new tcDadosTomador();

                // The tomador's identification and CpfCnpj are read without null checks, so a
                // tomador in the source must include both.
                declaracaoDest.Tomador.IdentificacaoTomador = new tcIdentificacaoTomador();
                declaracaoDest.Tomador.IdentificacaoTomador.CpfCnpj = new tcCpfCnpj();
                declaracaoDest.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName =
                    nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.ItemElementName == nfse_embras.ItemChoiceType.Cnpj ? ItemChoiceType.Cnpj : ItemChoiceType.Cpf;

                declaracaoDest.Tomador.IdentificacaoTomador.CpfCnpj.Item = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.CpfCnpj.Item;

                declaracaoDest.Tomador.IdentificacaoTomador.InscricaoMunicipal = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.IdentificacaoTomador.InscricaoMunicipal;


                declaracaoDest.Tomador.RazaoSocial = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.RazaoSocial;

                if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco != null)
                {

                    declaracaoDest.Tomador.Endereco = new tcEndereco();
                    declaracaoDest.Tomador.Endereco.Endereco = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Endereco;
                    declaracaoDest.Tomador.Endereco.Numero = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Numero;
                    declaracaoDest.Tomador.Endereco.Complemento = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Complemento;
                    declaracaoDest.Tomador.Endereco.Bairro = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Bairro;
                    declaracaoDest.Tomador.Endereco.CodigoMunicipioSpecified = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipioSpecified;
                    declaracaoDest.Tomador.Endereco.CodigoMunicipio = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoMunicipio;
                    declaracaoDest.Tomador.Endereco.Uf = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Uf;
                    // The country is marked specified only when the source text is neither null
                    // nor empty. Convert.ToInt16 on the next line still parses the text, so a
                    // non-numeric country throws.
                    declaracaoDest.Tomador.Endereco.CodigoPaisSpecified = (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais != null && nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais != "") ? true : false;
                    declaracaoDest.Tomador.Endereco.CodigoPais = System.Convert.ToInt16(nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.CodigoPais);
                    declaracaoDest.Tomador.Endereco.Cep = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Endereco.Cep.ToString();
                }

                if (nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Contato != null)
                {
                    declaracaoDest.Tomador.Contato = new tcContato();
                    declaracaoDest.Tomador.Contato.Email = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Contato.Email;
                    declaracaoDest.Tomador.Contato.Telefone = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Tomador.Contato.Telefone;
                }

            }

            #endregion

            declaracaoDest.Intermediario = null;



            declaracaoDest.ConstrucaoCivil = null;



            declaracaoDest.RegimeEspecialTributacaoSpecified = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacaoSpecified;
            // A regime of 0 is replaced by 1. Any other value is copied unchanged.
            declaracaoDest.RegimeEspecialTributacao = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacao == 0 ? (sbyte)1 : nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.RegimeEspecialTributacao;

            declaracaoDest.OptanteSimplesNacional = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.OptanteSimplesNacional;
            declaracaoDest.IncentivoFiscal = nfseOrig.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.IncentivoFiscal;

            #endregion


        }

        /// <summary>
        /// Parses lote messages from raw XML. The single-argument GetElementsByTagName matches the
        /// qualified name, so MensagemRetorno elements written with a namespace prefix are not
        /// found. Each message's first child must contain Numero, Serie and Tipo elements, and Tipo
        /// must parse as an sbyte.
        /// </summary>
        private void ConverteListaMensagemRetornoLoteXml(string psXml, nfsetipos.ListaMensagemRetornoLote dest)
        {

            XmlDocument xmlDocResp = new XmlDocument();
            xmlDocResp.XmlResolver = null;

            xmlDocResp.LoadXml(psXml);

            XmlNodeList nodeListMensagens = xmlDocResp.GetElementsByTagName("MensagemRetorno");

            dest.MensagemRetorno = new nfsetipos.tcMensagemRetornoLote[nodeListMensagens.Count];

            for (int i = 0; i < nodeListMensagens.Count; i++)
            {
                dest.MensagemRetorno[i] = new nfsetipos.tcMensagemRetornoLote();
                dest.MensagemRetorno[i].IdentificacaoRps = new nfsetipos.tcIdentificacaoRps();

                // The string indexer returns the first child element with that name, or null. A
                // missing Numero, Serie, Tipo, Codigo or Mensagem element therefore throws
                // NullReferenceException.
                dest.MensagemRetorno[i].IdentificacaoRps.Numero = nodeListMensagens[i].FirstChild["Numero"].InnerText;
                dest.MensagemRetorno[i].IdentificacaoRps.Serie = nodeListMensagens[i].FirstChild["Serie"].InnerText;
                dest.MensagemRetorno[i].IdentificacaoRps.Tipo = sbyte.Parse(nodeListMensagens[i].FirstChild["Tipo"].InnerText);
                dest.MensagemRetorno[i].Codigo = nodeListMensagens[i]["Codigo"].InnerText;
                dest.MensagemRetorno[i].Mensagem = nodeListMensagens[i]["Mensagem"].InnerText;
            }
        }

        #endregion

        /// <summary>
        /// Interprets the reply to a lot send. A CodigoErro element gives one message.
        /// MensagemRetorno elements give the full list. Otherwise the lot counts as accepted: a
        /// receipt whose protocol is the first RPS number and series is returned, and a ready-made
        /// lot-query answer is saved for BeltaroConsultarLoteRps. Any exception gives a fixed E99
        /// response.
        /// </summary>
        private string converteEnviarLoteRpsRespostaOrig(string respPref, BeltaroEnviarLoteRpsEnvio envio)
        {
            string resposta = "";
            string ConsultarLoteRpsResposta = "";
            string cnpj = envio.EnviarLoteRpsEnvio.LoteRps.CpfCnpj.Item;
            string nomeArqConsultarLote = null;
            try
            {
                XmlDocument xmlORIG = new XmlDocument();
                xmlORIG.XmlResolver = null;
                XmlNodeList respostaDataEmissao = null;
                XmlNodeList respostaMensagemRetorno = null;
                XmlNodeList respostaCodigoErro = null;
                XmlNodeList respostaMensagemErro = null;

                xmlORIG.LoadXml(respPref);

                // The protocol is built from the first ComplementoRps before the reply is
                // inspected. An empty ComplementoRps throws here, even for an error reply, and
                // that ends in the E99 response.
                nomeArqConsultarLote = envio.ComplementoRps[0].IdentificacaoRps.Numero + "." + envio.ComplementoRps[0].IdentificacaoRps.Serie;

                //recebendo dados para resposta
                respostaDataEmissao = xmlORIG.GetElementsByTagName("DataEmissao", "*");

                respostaMensagemRetorno = xmlORIG.GetElementsByTagName("MensagemRetorno", "*");
                respostaCodigoErro = xmlORIG.GetElementsByTagName("CodigoErro", "*");
                respostaMensagemErro = xmlORIG.GetElementsByTagName("MensagemErro", "*");

                // Only the first CodigoErro and the first MensagemErro are used, paired by
                // position. Further error elements are left out.
                if (respostaCodigoErro != null && respostaCodigoErro.Count > 0)
                {
                    resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>" +
                          respostaCodigoErro[0].InnerText + "</Codigo><Mensagem>" + respostaMensagemErro[0].InnerText +
                          "</Mensagem><Correcao></Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";

                    ConsultarLoteRpsResposta = "<ConsultarLoteRpsResposta><Situacao>3</Situacao><ListaMensagemRetorno>"
                                               + "<MensagemRetorno><Codigo>E99</Codigo><mensagem>" + respostaMensagemErro[0].InnerText
                                               + "</mensagem><Correcao></Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
                else
                {
                    if (respostaMensagemRetorno != null && respostaMensagemRetorno.Count > 0)
                    {
                        respostaMensagemRetorno = xmlORIG.GetElementsByTagName("MensagemRetorno", "*");

                        string msgRetWS = "";

                        // Each message's first three child nodes are taken as Codigo, Mensagem and
                        // Correcao, by position and not by name. A message with fewer than three
                        // children makes Item return null and ends in the E99 response.
                        foreach (XmlNode node in respostaMensagemRetorno)
                        {
                            msgRetWS += "<MensagemRetorno>" +
                                        "<Codigo>" + node.ChildNodes.Item(0).InnerText + "</Codigo>" +
                                        "<Mensagem>" + node.ChildNodes.Item(1).InnerText + "</Mensagem>" +
                                        "<Correcao>" + node.ChildNodes.Item(2).InnerText + "</Correcao>" +
                                        "</MensagemRetorno>";
                        }

                        resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + msgRetWS + "</ListaMensagemRetorno></EnviarLoteRpsResposta>";

                        ConsultarLoteRpsResposta = "<ConsultarLoteRpsResposta><Situacao>3</Situacao><ListaMensagemRetorno>" + msgRetWS + "<ListaMensagemRetorno><ConsultarLoteRpsResposta>";
                    }
                    else
                    {
                        // The first Numero, Serie and CodigoVerificacao in document order are
                        // used. respRps is the first grandchild of the first Rps element, which
                        // assumes Rps starts with IdentificacaoRps and that starts with Numero.
                        string respNumero = xmlORIG.GetElementsByTagName("Numero", "*")[0].InnerText;
                        string respRps = xmlORIG.GetElementsByTagName("Rps", "*")[0].ChildNodes[0].ChildNodes[0].InnerText;
                        string serieRps = xmlORIG.GetElementsByTagName("Serie", "*")[0].InnerText;
                        string respCodigoVerificacao = xmlORIG.GetElementsByTagName("CodigoVerificacao", "*")[0].InnerText;
                        // The current local time is formatted as dd/MM/yyyy HH:mm:ss and then
                        // rearranged by fixed positions: characters 6 to 9 give the year, 3 and 4
                        // the month, 0 and 1 the day, and 11 onward the time. The result has the
                        // form yyyy-MM-ddTHH:mm:ss. This depends on the invariant culture keeping
                        // that exact width.
                        string DataEmissao = DateTime.Now.ToString("dd/MM/yyyy HH:mm:ss", System.Globalization.CultureInfo.InvariantCulture);

                        DataEmissao = DataEmissao.Substring(6, 4) + "-" + DataEmissao.Substring(3, 2) + "-" + DataEmissao.Substring(0, 2) + "T" + DataEmissao.Substring(11);

                        // DataRecebimento comes from the reply's first DataEmissao, while the
                        // stored lot answer uses the local time computed above.
                        resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><NumeroLote>" +
                                    envio.EnviarLoteRpsEnvio.LoteRps.NumeroLote + "</NumeroLote><DataRecebimento>" +
                                    respostaDataEmissao[0].InnerText +
                                    "</DataRecebimento><Protocolo>" + nomeArqConsultarLote +
                                    "</Protocolo></EnviarLoteRpsResposta>";

                        ConsultarLoteRpsResposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse>" +
                                                "<Numero>" + respNumero + "</Numero>" +
                                                "<CodigoVerificacao>" + respCodigoVerificacao + "</CodigoVerificacao>" +
                                                "<DataEmissao>" + DataEmissao + "</DataEmissao>" +
                                                "<DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps><IdentificacaoRps><Numero>" + respRps + "</Numero>" +
                                                "<Serie>RPS</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>" + DataEmissao + "</DataEmissao> <Status>0</Status></Rps>" +
                                                "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse>" +
                                                "</CompNfse></ListaNfse></ConsultarLoteRpsResposta>";

                        // The file name is the lot CpfCnpj, then the RPS number and series taken
                        // from the reply, joined by dots. BeltaroConsultarLoteRps finds it only if
                        // these equal the number and series in the protocol. If the lotes folder
                        // does not exist, the write throws and the caller gets E99 even though the
                        // service accepted the lot.
                        GravaRetornoConsultarLote(ConsultarLoteRpsResposta, cnpj + "." + respRps + "." + serieRps);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("ERRO converteEnviarLoteRpsRespostaOrig(): " + ex.ToString());
                resposta = "<EnviarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
                           "<Mensagem>Erro de exceção no plugin_embras</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></EnviarLoteRpsResposta>";
            }

            return resposta;
        }

        /// <summary>
        /// Turns a lot-query reply, either stored or live, into ConsultarLoteRpsResposta. With
        /// MensagemRetorno elements present the result is Situacao 3, or 2 when any code is E92 or
        /// E180. Otherwise it is Situacao 4 with one CompNfse from MontaCompNfse. Any exception
        /// gives Situacao 1 with E99.
        /// </summary>
        public string ConverteConsultarLoteRpsRespostaOrig(string respPref, nfsetipos.BeltaroConsultarLoteRpsEnvio envio)
        {
            string resposta = "";

            try
            {
                XmlDocument xmlORIG = new XmlDocument();
                xmlORIG.XmlResolver = null;
                XmlNodeList respostaMensagemRetorno = null;

                //corrige problema de falta da tag <?xml version="1.0"?>
                try { xmlORIG.LoadXml(respPref); }
                catch
                {
                    // The second attempt prepends an XML declaration and parses again. If that
                    // also fails, the exception goes to the outer catch and the Situacao 1
                    // response is returned.
                    respPref = "<?xml version=\"1.0\"?>" + respPref;
                    xmlORIG.LoadXml(respPref);
                }

                respostaMensagemRetorno = xmlORIG.GetElementsByTagName("MensagemRetorno", "*");

                if (respostaMensagemRetorno != null && respostaMensagemRetorno.Count > 0)
                {
                    string msgRetWS = "";

                    string situacao = "3";
                    foreach (XmlNode node in respostaMensagemRetorno)
                    {
                        msgRetWS += "<MensagemRetorno>" +
                                    "<Codigo>" + node.ChildNodes.Item(0).InnerText + "</Codigo>" +
                                    "<Mensagem>" + node.ChildNodes.Item(1).InnerText + "</Mensagem>" +
                                    "<Correcao>" + node.ChildNodes.Item(2).InnerText + "</Correcao>"
                                  + "</MensagemRetorno>";

                        // Codes are compared exactly, so one E92 or E180 anywhere in the list
                        // switches the whole answer to situation 2, whatever the other messages
                        // say.
                        if (node.ChildNodes.Item(0).InnerText.Equals("E92") || node.ChildNodes.Item(0).InnerText.Equals("E180"))
                            situacao = "2";
                    }

                    resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>" + situacao + "</Situacao><ListaMensagemRetorno>" + msgRetWS + "</ListaMensagemRetorno></ConsultarLoteRpsResposta>";
                }
                else
                {
                    string msgRetWS;

                    // The provider CpfCnpj selects, through CarregaParamNumeroNotaPrefeitura,
                    // whether the NFS-e number is kept as the service sent it or normalized by
                    // retornaNumeroNfse.
                    msgRetWS = MontaCompNfse(respPref, envio.ConsultarLoteRpsEnvio.Prestador.CpfCnpj.Item);

                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>" +
                               "4</Situacao><ListaNfse>" + msgRetWS + "</ListaNfse></ConsultarLoteRpsResposta>";
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Nota com erro 2(catch): " + ex.Message);
                resposta = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>1</Situacao>" +
                           "<ListaMensagemRetorno>" +
                           "<MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_embras</Mensagem>" +
                           "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarLoteRpsResposta>";

            }
            return resposta;
        }

        /// <summary>
        /// Builds one CompNfse string from the first occurrence of each needed tag. It reads
        /// integrador_nfse.xml on every call through CarregaParamNumeroNotaPrefeitura.
        /// IdentificacaoRps and DataEmissao are looked up without the namespace wildcard, so in the
        /// reply they must have no prefix.
        /// </summary>
        public static string MontaCompNfse(string respPrefeitura, string cnpj)
        {
            XmlDocument xmlORIG = new XmlDocument();
            xmlORIG.XmlResolver = null;
            xmlORIG.LoadXml(respPrefeitura);

            XmlNodeList respostaNumeroNfse = xmlORIG.GetElementsByTagName("Numero", "*"); //numero da nota
            XmlNodeList respostaNfseCodigoVerificacao = xmlORIG.GetElementsByTagName("CodigoVerificacao", "*"); //codigoverificação da nota
            XmlNodeList respostaIdentificacaoRps = xmlORIG.GetElementsByTagName("IdentificacaoRps"); // rps,serie e tipo
            XmlNodeList respostaDataEmissao = xmlORIG.GetElementsByTagName("DataEmissao"); //data de emissão
            XmlNodeList OptanteSimplesNacional = xmlORIG.GetElementsByTagName("OptanteSimplesNacional", "*");//OptanteSimplesNacional
            // The first three children of the first IdentificacaoRps are taken by position as
            // number, series and type.
            string respostaRps = respostaIdentificacaoRps[0].ChildNodes[0].InnerText;  //rps,serie e tipo
            string serieRps = respostaIdentificacaoRps[0].ChildNodes[1].InnerText;     //rps,serie e tipo
            string tipoRps = respostaIdentificacaoRps[0].ChildNodes[2].InnerText;      //rps,serie e tipo
            string respDataEmissao = respostaDataEmissao[0].InnerText;  //data de emissão
            string retNumeroNota = "";
            string tipo = "2";

            if (CarregaParamNumeroNotaPrefeitura(cnpj))
            {
                retNumeroNota = respostaNumeroNfse[0].InnerText;
            }
            else
                retNumeroNota = retornaNumeroNfse(respostaNumeroNfse[0].InnerText);

            // A value shorter than 12 characters is treated as a date without a time. A
            // 10-character yyyy-MM-dd value becomes yyyy-MM-ddT00:00:00, and that one value fills
            // the NFS-e date, the RPS date and the competence.
            if (respDataEmissao.Length < 12)
                respDataEmissao = respDataEmissao + "T" + "00:00:00";

            string consumirWS = "<CompNfse>" +
                                "<Nfse>" +
                                "<InfNfse>" +
                                "<Numero>" + retNumeroNota + "</Numero>" +
                                "<CodigoVerificacao>" + respostaNfseCodigoVerificacao[0].InnerText + "</CodigoVerificacao>" +
                                "<DataEmissao>" + respDataEmissao + "</DataEmissao>" +
                                "<DeclaracaoPrestacaoServico>" +
                                "<InfDeclaracaoPrestacaoServico>" +
                                "<Rps>" +
                                "<IdentificacaoRps>" +
                                "<Numero>" + respostaRps + "</Numero>" +
                                "<Serie>" + serieRps + "</Serie>" +
                                "<Tipo>" + tipoRps + "</Tipo>" +
                                "</IdentificacaoRps>" +
                                "<DataEmissao>" + respDataEmissao + "</DataEmissao>" +
                                " <Status>1</Status>" +//Normal - Nota foi normalmente emitida.
                                "</Rps>" +
                                "<Competencia>" + respDataEmissao + "</Competencia>";

            // OptanteSimplesNacional is added only when the reply has one, and the first one is
            // used. IncentivoFiscal is always written with the fixed value held in tipo.
            if (OptanteSimplesNacional != null && OptanteSimplesNacional.Count > 0)
                consumirWS += "<OptanteSimplesNacional>" + OptanteSimplesNacional[0].InnerText + "</OptanteSimplesNacional>";

            consumirWS += "<IncentivoFiscal>" + tipo + "</IncentivoFiscal>";

            consumirWS += "</InfDeclaracaoPrestacaoServico>" +
                          "</DeclaracaoPrestacaoServico>" +
                          "</InfNfse>" +
                          "</Nfse>" +
                          "</CompNfse>";


            return consumirWS;
        }


        /// <summary>
        /// Normalizes an NFS-e number. When the trimmed text is longer than 11 characters, the
        /// first four characters of the untrimmed text are dropped and leading zeros removed by a
        /// long round trip: 999900000000123 becomes 123. The result is then parsed as int. If that
        /// fails, the first character is dropped and parsing is tried once more, so A456 gives 456.
        /// An empty string returns 0.
        /// </summary>
        public static string retornaNumeroNfse(string numeroNfse)
        {
            int numeroNota = 0;
            if (numeroNfse.Trim().Length > 11)
            {
                numeroNfse = long.Parse(numeroNfse.Substring(4)).ToString();
            }

            if ((numeroNfse != null) && (numeroNfse != ""))
            {
                try
                {
                    numeroNota = int.Parse(numeroNfse);
                }
                catch
                {
                    numeroNota = int.Parse(numeroNfse.Substring(1));
                }
            }

            return numeroNota.ToString();

        }

        /// <summary>
        /// Turns an RPS query reply into ConsultarNfseRpsResposta. Any Numero element means
        /// MontaCompNfse builds the NFS-e. Otherwise every MensagemRetorno is copied by child
        /// position. Parse failures are retried once with an XML declaration, and any exception
        /// gives the fixed E99 response.
        /// </summary>
        public string ConverteConsultarNfseRpsRespostaOrig(string respPref, nfsetipos.BeltaroConsultarNfseRpsEnvio envio)
        {
            string resposta = "";

            try
            {
                XmlDocument xmlDoc = new XmlDocument();
                xmlDoc.XmlResolver = null;
                XmlNodeList respostaNumero = null;

                try { xmlDoc.LoadXml(respPref); }
                catch
                {
                    respPref = "<?xml version=\"1.0\"?>" + respPref;
                    xmlDoc.LoadXml(respPref);
                }

                respostaNumero = xmlDoc.GetElementsByTagName("Numero", "*");

                if (respostaNumero != null && respostaNumero.Count > 0)
                {
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MontaCompNfse(respPref, envio.ConsultarNfseRpsEnvio.Prestador.CpfCnpj.Item) + "</ConsultarNfseRpsResposta>";
                }
                else
                {
                    //montando mensagens de retorno

                    XmlNodeList listaMsgErros = xmlDoc.GetElementsByTagName("MensagemRetorno", "*");
                    string msgRetWS = "";

                    foreach (XmlNode node in listaMsgErros)
                    {
                        msgRetWS += "<MensagemRetorno>" +
                                    "<Codigo>" + node.ChildNodes.Item(0).InnerText + "</Codigo>" +
                                    "<Mensagem>" + node.ChildNodes.Item(1).InnerText + "</Mensagem>" +
                                    "<Correcao>" + node.ChildNodes.Item(2).InnerText + "</Correcao>" +
                                    "</MensagemRetorno>";
                    }

                    resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + msgRetWS + "</ListaMensagemRetorno></ConsultarNfseRpsResposta>";
                }
            }
            catch (Exception ex)
            {
                Log.WriteLine("Nota com erro 2(catch): " + ex.Message);
                resposta = "<ConsultarNfseRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" +
                           "<MensagemRetorno><Codigo>E99</Codigo><Mensagem>Erro de exceção no plugin_embras</Mensagem>" +
                           "<Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno></ListaMensagemRetorno></ConsultarNfseRpsResposta>";

            }
            return resposta;
        }

        /// <summary>
        /// Turns a cancellation reply into a CancelarNfseResposta string. A Numero element anywhere
        /// selects MontaRetCancelamento, and otherwise the messages are copied by child position.
        /// The catch here has no exception variable, so nothing about the error reaches the log
        /// beyond the fixed text.
        /// </summary>
        public string ConverteCancelarNfseRespostaOrig(string respPref, nfsetipos.BeltaroCancelarNfseEnvio envio)
        {
            string resposta = "";

            try
            {
                XmlDocument xmlORIG = new XmlDocument();
                xmlORIG.XmlResolver = null;
                XmlNodeList respostaNumero = null;

                xmlORIG.LoadXml(respPref);

                respostaNumero = xmlORIG.GetElementsByTagName("Numero", "*");

                if (respostaNumero != null && respostaNumero.Count > 0)
                {
                    resposta = "<?xml version=\"1.0\" encoding=\"UTF-8\"?><CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\">" + MontaRetCancelamento(respPref, envio) + "</CancelarNfseResposta>";
                }
                else
                {
                    //montando mensagens de retorno

                    XmlNodeList listaMsgErros = xmlORIG.GetElementsByTagName("MensagemRetorno", "*");
                    string msgRetWS = "";

                    foreach (XmlNode node in listaMsgErros)
                    {
                        msgRetWS += "<MensagemRetorno>" +
                                    "<Codigo>" + node.ChildNodes.Item(0).InnerText + "</Codigo>" +
                                    "<Mensagem>" + node.ChildNodes.Item(1).InnerText + "</Mensagem>" +
                                    "<Correcao>" + node.ChildNodes.Item(2).InnerText + "</Correcao>" +
                                    "</MensagemRetorno>";
                    }

                    resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno>" + msgRetWS + "</ListaMensagemRetorno></CancelarNfseResposta>";
                }
            }
            catch
            {
                Log.WriteLine("Nota com erro 2: catch");
                resposta = "<CancelarNfseResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaMensagemRetorno><MensagemRetorno><Codigo>E99</Codigo>" +
                           "<Mensagem>Erro de exceção no plugin_embras</Mensagem><Correcao>Verficiar Log do integrador para identificar erro.</Correcao></MensagemRetorno>" +
                           "</ListaMensagemRetorno></CancelarNfseResposta>";

            }
            return resposta;
        }

        /// <summary>
        /// Builds a RetCancelamento string from the first Numero, Cnpj, InscricaoMunicipal,
        /// CodigoCancelamento and DataHora in the reply. CodigoMunicipio is taken from the original
        /// request, not from the reply. A reply lacking any of the five tags makes the indexer
        /// return null and ends in the caller's E99 response.
        /// </summary>
        public static string MontaRetCancelamento(string respPrefeitura, nfsetipos.BeltaroCancelarNfseEnvio envio)
        {
            XmlDocument xmlORIG = new XmlDocument();
            xmlORIG.XmlResolver = null;
            xmlORIG.LoadXml(respPrefeitura);

            XmlNodeList respostCnpj = xmlORIG.GetElementsByTagName("Cnpj", "*");

            XmlNodeList respostDataHora = xmlORIG.GetElementsByTagName("DataHora", "*");
            XmlNodeList respostNumero = xmlORIG.GetElementsByTagName("Numero", "*"); //numero da nota
            XmlNodeList respostIMunicipal = xmlORIG.GetElementsByTagName("InscricaoMunicipal", "*");
            XmlNodeList respostCCancelamento = xmlORIG.GetElementsByTagName("CodigoCancelamento", "*");


            string consumirWS;
            // xmlns="" takes RetCancelamento and its children out of the default namespace
            // declared by the enclosing CancelarNfseResposta, so they are unqualified. The versao
            // attribute is written as 2.01.
            consumirWS = "<RetCancelamento xmlns=\"\">" +
                            "<NfseCancelamento versao=\"2.01\">" +
                                "<Confirmacao>" +
                                    "<Pedido>" +
                                        "<InfPedidoCancelamento>" +
                                            "<IdentificacaoNfse>" +
                                                "<Numero>" + respostNumero[0].InnerText + "</Numero>" +
                                                "<CpfCnpj>" +
                                                    "<Cnpj>" + respostCnpj[0].InnerText + "</Cnpj>" +
                                                "</CpfCnpj>" +
                                                "<InscricaoMunicipal>" + respostIMunicipal[0].InnerText + "</InscricaoMunicipal>" +
                                                "<CodigoMunicipio>" + envio.CancelarNfseEnvio.Pedido.InfPedidoCancelamento.IdentificacaoNfse.CodigoMunicipio.ToString() + "</CodigoMunicipio>" +//codigoDoMunicipio
                                            "</IdentificacaoNfse>" +
                                            "<CodigoCancelamento>" + respostCCancelamento[0].InnerText + "</CodigoCancelamento>" +
                                        "</InfPedidoCancelamento>" +
                                    "</Pedido>" +
                                    "<DataHora>" + respostDataHora[0].InnerText + "</DataHora>" +
                                "</Confirmacao>" +
                            "</NfseCancelamento>" +
                          "</RetCancelamento>";

            return consumirWS;
        }

        /// <summary>
        /// Returns a new, empty lot-query response without reading orig or cnpj.
        /// </summary>
        public nfsetipos.ConsultarLoteRpsResposta ConverteEnviarLoteRpsSincronoRespostaOrig(nfse_embras.EnviarLoteRpsSincronoResposta orig, string cnpj)
        {

            nfsetipos.ConsultarLoteRpsResposta resposta =
                    new nfsetipos.ConsultarLoteRpsResposta();

            return resposta;
        }

        // Salva a resposta de consulta em xml
        private void GravaRetornoConsultarLote(string resposta, string chave)
        {
            StreamWriter gravaMsgRetorno;
            gravaMsgRetorno = new StreamWriter(Path.Combine("lotes", chave));
            gravaMsgRetorno.WriteLine(resposta);
            gravaMsgRetorno.Close();
        }

        //busca arquivo de xml no disco local na pasta lotes
        //caso exitir a pasta retorna o xml do disco local se não retorna vazio.
        private string BuscaNotaPorProtocolo(string chave)
        {
            string respPrefeitura = "";
            try
            {
                if (Directory.Exists("lotes") && File.Exists(Path.Combine("lotes", chave)))
                {
                    XmlDocument xmlConLote = new XmlDocument();
                    xmlConLote.Load(Path.Combine("lotes", chave));

                    respPrefeitura = xmlConLote.OuterXml;
                }
                else
                {
                    Log.WriteLine("ERRO: arquivo " + chave + " não encontrado.");
                }
                return respPrefeitura;
            }
            catch (Exception ex)
            {
                Log.WriteLine("Erro BuscaNotaPorProtocolo() " + ex.ToString());
                return respPrefeitura;
            }
        }

        /// <summary>
        /// Builds a key from the CpfCnpj and the RPS number parsed as int, so leading zeros
        /// disappear: cnpj X and rps 0042 give X.rps42. Text that is not numeric, or that is out of
        /// int range, is logged and gives the fixed key xxx.
        /// </summary>
        private static string MontaChaveRps(string cnpj, string rps)
        {
            int rpsInt = 0;
            if (int.TryParse(rps, out rpsInt))
            {
                return cnpj + ".rps" + rpsInt.ToString();
            }
            else
            {
                Log.WriteLine("ERRO ao converter RPS para int: " + rps);
                return "xxx";
            }
        }

        /// <summary>
        /// Reads integrador_nfse.xml from the current directory on each call. It takes the second
        /// top-level node as the city list, so the file must have exactly one node, such as the XML
        /// declaration, before the root.
        /// </summary>
        public static bool CarregaParamNumeroNotaPrefeitura(string cnpj)
        {
            //cria xml
            XmlDocument xmlINTEGRADOR = new XmlDocument();
            xmlINTEGRADOR.Load(@"integrador_nfse.xml");
            //percorre os filhos da tabela[cidades]
            XmlNode listaCidades = xmlINTEGRADOR.FirstChild.NextSibling;
            //carrega o node
            string numeroNotaPrefeitura = "";
            // For each entry whose first child's text equals the CpfCnpj, the later siblings are
            // scanned for numeroNotaPrefeitura. When several entries match, the last value read
            // wins.
            foreach (XmlNode xnCidades in listaCidades)
            {
                //carrega o primeiro elemento do node
                XmlNode valoresCidades = xnCidades.FirstChild;
                if (valoresCidades.InnerText.Equals(cnpj))
                {
                    //varre os elementos do node

                    valoresCidades = valoresCidades.NextSibling;
                    while (valoresCidades != null)
                    {
                        if (valoresCidades.LocalName.Equals("numeroNotaPrefeitura"))
                            numeroNotaPrefeitura = valoresCidades.InnerText;

                        valoresCidades = valoresCidades.NextSibling;
                    }
                }
            }
            // Only a lower-case s returns true. S, sim, an empty value or a missing entry all give
            // false, and MontaCompNfse then normalizes the number through retornaNumeroNfse.
            return (numeroNotaPrefeitura.Equals("s") ? true : false);

        }
    }


}
