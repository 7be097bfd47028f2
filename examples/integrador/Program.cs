// The integrator's part: creates the plug-in, hands it a request read from XML and prints its answer.
// integrador <Operacao> [envio.xml url [certificado.pfx senha]]
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading;
using System.Xml.Serialization;
using nfsecomum;
using nfsetipos;

namespace integrador
{
    /// <summary>
    /// Command-line driver. The first argument picks the operation, the second names an XML request
    /// file that is deserialized into the matching Beltaro type, and the third is the URL handed to
    /// the plug-in. The plug-in writes its answer into a ref string, and Main prints it and returns
    /// 0. Any exception, including a missing argument or an unknown operation, is printed instead
    /// and gives 1.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // Culture-sensitive formatting and parsing on this thread then use pt-BR rules, so
            // 1234.5 formats as 1234,5.
            Thread.CurrentThread.CurrentCulture = new CultureInfo("pt-BR");
            Directory.CreateDirectory("lotes");
            IPluginSolucao plugin = new plugins.plugin_embras();
            string resposta = "", homologacao = "";
            try
            {
                // A fourth argument names the .pfx file and a fifth its password, which is empty
                // when absent. With fewer than four arguments the plug-in gets a null certificate.
                X509Certificate2 certificado = args.Length > 3 ? new X509Certificate2(args[3], args.Length > 4 ? args[4] : "") : null;
                switch (args[0])
                {
                    case "Versao": plugin.Versao(ref resposta); break;
                    case "RetornaURLs": plugin.RetornaURLs(ref resposta, ref homologacao); resposta += Environment.NewLine + homologacao; break;
                    case "EnviarLoteRps": plugin.BeltaroEnviarLoteRps(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], certificado, ref resposta); break;
                    case "EnviarLoteRpsSincrono": plugin.BeltaroEnviarLoteRpsSincrono(Le<BeltaroEnviarLoteRpsEnvio>(args[1]), args[2], certificado, 3, 1000, ref resposta); break;
                    case "ConsultarLoteRps": plugin.BeltaroConsultarLoteRps(Le<BeltaroConsultarLoteRpsEnvio>(args[1]), args[2], certificado, ref resposta); break;
                    case "ConsultarNfseRps": plugin.BeltaroConsultarNfseRps(Le<BeltaroConsultarNfseRpsEnvio>(args[1]), args[2], certificado, ref resposta); break;
                    case "ConsultarNfse": plugin.BeltaroConsultarNfse(Le<BeltaroConsultarNfseEnvio>(args[1]), args[2], certificado, ref resposta); break;
                    case "CancelarNfse": plugin.BeltaroCancelarNfse(Le<BeltaroCancelarNfseEnvio>(args[1]), args[2], certificado, ref resposta); break;
                    default: throw new ArgumentException("Operação desconhecida: " + args[0]);
                }
                Console.WriteLine(resposta);
                return 0;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex);
                return 1;
            }
        }

        /// <summary>
        /// Reads the whole file as one T. XmlSerializer throws InvalidOperationException when the
        /// root element's name or namespace does not match T, and Main reports that as exit code 1.
        /// </summary>
        public static T Le<T>(string arquivo)
        {
            using (FileStream leitor = File.OpenRead(arquivo))
                return (T)new XmlSerializer(typeof(T)).Deserialize(leitor);
        }
    }
}
