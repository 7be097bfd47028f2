// Stand-in for the municipality's NFS-e web service: SOAP 1.1 over HttpListener, answering the operations the
// plug-in calls from what it keeps in memory. Run: ws_embras.exe http://127.0.0.1:8085/
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Security.Cryptography.Xml;
using System.Threading;
using System.Xml;
using System.Xml.Linq;

namespace ws_embras
{
    /// <summary>
    /// HTTP SOAP 1.1 server for the same operations. Main starts the listener on the prefix in
    /// args[0] and serves requests one at a time on a background thread. The first Body element's
    /// name, minus "Request", picks the operation, and nfseDadosMsg text is parsed as the message;
    /// any exception becomes a 500 Fault, including ConsultarLoteRps, which is not handled. Issued
    /// notes live only in memory, keyed by the first CpfCnpj child value and an RPS key of joined
    /// IdentificacaoRps values. Numbers run per provider from stored count plus one, so a
    /// provider's two-RPS first lot gets 1 and 2. A lot is refused whole on a count mismatch, a
    /// repeated or stored RPS, or any bad signature. Ranges default the final number to the
    /// initial, and a second cancel gives E50.
    /// </summary>
    public class ServidorNfse
    {
        private static readonly XNamespace NS = "http://www.abrasf.org.br/nfse.xsd";
        private static readonly XNamespace WS = "http://nfse.abrasf.org.br";
        private static readonly XNamespace SOAP = "http://schemas.xmlsoap.org/soap/envelope/";

        private class Nfse
        {
            public string Prestador, Rps, CodigoVerificacao, DataEmissao;
            public long Numero;
            public XElement Declaracao;
            public bool Cancelada;
        }

        private readonly HttpListener ouvinte = new HttpListener();
        private readonly List<Nfse> notas = new List<Nfse>();

        public static void Main(string[] args)
        {
            new ServidorNfse().Inicia(args[0]);
            Console.WriteLine("Web service de NFS-e (stand-in) em " + args[0]);
            Thread.Sleep(Timeout.Infinite);
        }

        public void Inicia(string prefixo)
        {
            ouvinte.Prefixes.Add(prefixo);
            ouvinte.Start();
            new Thread(Atende) { IsBackground = true }.Start();
        }

        public void Para()
        {
            ouvinte.Close();
        }

        private void Atende()
        {
            while (true)
            {
                HttpListenerContext contexto;
                try { contexto = ouvinte.GetContext(); }
                catch (Exception) { return; }
                XElement corpo;
                try
                {
                    XElement pedido = XElement.Load(contexto.Request.InputStream).Element(SOAP + "Body").Elements().First();
                    string operacao = pedido.Name.LocalName.Replace("Request", "");
                    string dados = pedido.Elements().First(e => e.Name.LocalName == "nfseDadosMsg").Value;
                    corpo = new XElement(WS + operacao + "Response", new XElement(WS + "outputXML", Responde(operacao, dados)));
                }
                catch (Exception ex)
                {
                    contexto.Response.StatusCode = 500;
                    corpo = new XElement(SOAP + "Fault", new XElement("faultcode", "soap:Server"), new XElement("faultstring", ex.Message));
                }
                XElement envelope = new XElement(SOAP + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", SOAP), new XElement(SOAP + "Body", corpo));
                byte[] saida = System.Text.Encoding.UTF8.GetBytes(envelope.ToString(SaveOptions.DisableFormatting));
                contexto.Response.ContentType = "text/xml; charset=utf-8";
                contexto.Response.OutputStream.Write(saida, 0, saida.Length);
                contexto.Response.Close();
            }
        }

        private string Responde(string operacao, string dados)
        {
            XElement envio = XElement.Parse(dados);
            XElement resposta;
            switch (operacao)
            {
                case "RecepcionarLoteRpsSincrono": resposta = RecepcionaLote(envio, dados); break;
                case "ConsultarNfsePorRps": resposta = ConsultaPorRps(envio); break;
                case "ConsultarNfsePorFaixa": resposta = ConsultaPorFaixa(envio); break;
                case "CancelarNfse": resposta = Cancela(envio); break;
                default: throw new NotSupportedException("Operação desconhecida: " + operacao);
            }
            return resposta.ToString(SaveOptions.DisableFormatting);
        }

        private XElement RecepcionaLote(XElement envio, string dados)
        {
            XElement lote = envio.Element(NS + "LoteRps");
            string prestador = Prestador(lote);
            List<XElement> listaRps = lote.Element(NS + "ListaRps").Elements(NS + "Rps").ToList();
            List<XElement> erros = new List<XElement>();
            int quantidade = (int)lote.Element(NS + "QuantidadeRps");
            if (quantidade != listaRps.Count)
                erros.Add(Mensagem("E69", "QuantidadeRps (" + quantidade + ") difere do número de RPS do lote (" + listaRps.Count + ").", "Informe em QuantidadeRps o número de RPS enviados."));
            List<string> chaves = listaRps.Select(r => ChaveRps(r.Descendants(NS + "IdentificacaoRps").First())).ToList();
            for (int i = 0; i < chaves.Count; i++)
            {
                if (chaves.IndexOf(chaves[i]) < i || notas.Any(n => n.Prestador == prestador && n.Rps == chaves[i]))
                    erros.Add(Mensagem("E10", "RPS " + chaves[i] + " já informado.", "Envie um RPS com outro número."));
            }
            XmlDocument documento = new XmlDocument { PreserveWhitespace = true };
            documento.LoadXml(dados);
            foreach (XmlElement elemento in documento.GetElementsByTagName("Signature", SignedXml.XmlDsigNamespaceUrl))
            {
                SignedXml assinatura = new SignedXml(documento);
                assinatura.LoadXml(elemento);
                if (!assinatura.CheckSignature())
                    erros.Add(Mensagem("E30", "Assinatura inválida.", "Assine o XML com o certificado do prestador."));
            }
            if (erros.Count > 0)
                return new XElement(NS + "EnviarLoteRpsSincronoResposta", new XElement(NS + "ListaMensagemRetorno", erros));

            string agora = DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss");
            XElement listaNfse = new XElement(NS + "ListaNfse");
            for (int i = 0; i < listaRps.Count; i++)
            {
                Nfse nota = new Nfse
                {
                    Prestador = prestador,
                    Rps = chaves[i],
                    Numero = notas.Count(n => n.Prestador == prestador) + 1,
                    CodigoVerificacao = Guid.NewGuid().ToString("N").Substring(0, 9).ToUpper(),
                    DataEmissao = agora,
                    Declaracao = listaRps[i]
                };
                notas.Add(nota);
                listaNfse.Add(CompNfse(nota));
            }
            return new XElement(NS + "EnviarLoteRpsSincronoResposta",
                new XElement(NS + "NumeroLote", lote.Element(NS + "NumeroLote").Value),
                new XElement(NS + "DataRecebimento", agora),
                new XElement(NS + "Protocolo", Guid.NewGuid().ToString("N")),
                listaNfse);
        }

        private XElement ConsultaPorRps(XElement envio)
        {
            string prestador = Prestador(envio);
            string rps = ChaveRps(envio.Element(NS + "IdentificacaoRps"));
            Nfse nota = notas.FirstOrDefault(n => n.Prestador == prestador && n.Rps == rps);
            if (nota == null)
                return Erro("ConsultarNfseRpsResposta", "E40", "RPS " + rps + " não encontrado.", "Confira o número, a série e o tipo do RPS.");
            return new XElement(NS + "ConsultarNfseRpsResposta", CompNfse(nota));
        }

        private XElement ConsultaPorFaixa(XElement envio)
        {
            string prestador = Prestador(envio);
            XElement faixa = envio.Element(NS + "Faixa");
            long inicial = (long)faixa.Element(NS + "NumeroNfseInicial");
            long final = (long?)faixa.Element(NS + "NumeroNfseFinal") ?? inicial;
            List<Nfse> achadas = notas.Where(n => n.Prestador == prestador && n.Numero >= inicial && n.Numero <= final).ToList();
            if (achadas.Count == 0)
                return Erro("ConsultarNfseFaixaResposta", "E40", "Nenhuma NFS-e de " + inicial + " a " + final + ".", "Confira a faixa de números.");
            return new XElement(NS + "ConsultarNfseFaixaResposta", new XElement(NS + "ListaNfse", achadas.Select(CompNfse)));
        }

        private XElement Cancela(XElement envio)
        {
            XElement pedido = envio.Element(NS + "Pedido");
            XElement identificacao = pedido.Descendants(NS + "IdentificacaoNfse").First();
            string prestador = Prestador(identificacao);
            long numero = (long)identificacao.Element(NS + "Numero");
            Nfse nota = notas.FirstOrDefault(n => n.Prestador == prestador && n.Numero == numero);
            if (nota == null)
                return Erro("CancelarNfseResposta", "E40", "NFS-e " + numero + " não encontrada.", "Confira o número da NFS-e.");
            if (nota.Cancelada)
                return Erro("CancelarNfseResposta", "E50", "NFS-e " + numero + " já cancelada.", "Nenhuma.");
            nota.Cancelada = true;
            return new XElement(NS + "CancelarNfseResposta", new XElement(NS + "RetCancelamento", new XElement(NS + "NfseCancelamento",
                new XElement(NS + "Confirmacao", pedido, new XElement(NS + "DataHora", DateTime.Now.ToString("yyyy-MM-ddTHH:mm:ss"))))));
        }

        private static XElement CompNfse(Nfse nota)
        {
            return new XElement(NS + "CompNfse", new XElement(NS + "Nfse", new XElement(NS + "InfNfse",
                new XElement(NS + "Numero", nota.Numero),
                new XElement(NS + "CodigoVerificacao", nota.CodigoVerificacao),
                new XElement(NS + "DataEmissao", nota.DataEmissao),
                new XElement(NS + "DeclaracaoPrestacaoServico", nota.Declaracao.Elements()))));
        }

        private static string Prestador(XElement elemento)
        {
            return elemento.Descendants(NS + "CpfCnpj").First().Elements().First().Value;
        }

        private static string ChaveRps(XElement identificacaoRps)
        {
            return string.Join("-", identificacaoRps.Elements().Select(e => e.Value));
        }

        private static XElement Mensagem(string codigo, string mensagem, string correcao)
        {
            return new XElement(NS + "MensagemRetorno", new XElement(NS + "Codigo", codigo), new XElement(NS + "Mensagem", mensagem), new XElement(NS + "Correcao", correcao));
        }

        private static XElement Erro(string raiz, string codigo, string mensagem, string correcao)
        {
            return new XElement(NS + raiz, new XElement(NS + "ListaMensagemRetorno", Mensagem(codigo, mensagem, correcao)));
        }
    }
}
