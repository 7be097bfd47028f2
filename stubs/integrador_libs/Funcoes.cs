// Stand-in for the integrator's library Funcoes: its log, its settings file, and the XML signer and validator it lends its plug-ins.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;
using System.Xml.Schema;

namespace Funcoes
{
    /// <summary>
    /// Appends each log line with a second-precision timestamp to integrador_nfse.log and builds a
    /// fixed E01 message list naming an operation. Reads per-CNPJ settings from
    /// integrador_nfse.xml, giving an empty string when no entry matches. Signs matching elements
    /// with an enveloped XML-DSig signature carrying the certificate. Validates a document against
    /// a schema file beside the executable, throwing with every message joined.
    /// </summary>
    public static class Log
    {
        public static void WriteLine(string linha)
        {
            File.AppendAllText("integrador_nfse.log", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + linha + Environment.NewLine);
        }
    }

    public static class Rotinas
    {
        public static string OperacaoNaoImplementada(string operacao)
        {
            return "<ListaMensagemRetorno xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><MensagemRetorno><Codigo>E01</Codigo>" +
                   "<Mensagem>Operação " + operacao + " não implementada para este município.</Mensagem>" +
                   "<Correcao>Utilize outra operação.</Correcao></MensagemRetorno></ListaMensagemRetorno>";
        }
    }

    public static class FunGenericas
    {
        public static string BuscaChaveConfigurador(string cnpj)
        {
            return BuscaComplementosConfigurador(cnpj, "chave");
        }

        // integrador_nfse.xml: one entry per provider under the root, the CNPJ as its first element.
        public static string BuscaComplementosConfigurador(string cnpj, string nome)
        {
            XmlDocument configurador = new XmlDocument();
            configurador.Load("integrador_nfse.xml");
            foreach (XmlNode entrada in configurador.DocumentElement.ChildNodes)
            {
                if (entrada.FirstChild != null && entrada.FirstChild.InnerText == cnpj && entrada[nome] != null)
                    return entrada[nome].InnerText;
            }
            return "";
        }
    }

    public static class AssinadorXml
    {
        // Signs every element named tag (reference "#" + its attribute atributoId); the Signature goes right after
        // the element, in its parent, or into the first element named tagAssinatura when one is named.
        public static void AssinaXML(X509Certificate2 certificado, string tag, string atributoId, string tagAssinatura, ref XmlDocument doc)
        {
            foreach (XmlElement elemento in doc.GetElementsByTagName(tag, "*").Cast<XmlElement>().ToList())
            {
                SignedXml assinatura = new SignedXml(doc);
                assinatura.SigningKey = certificado.PrivateKey;
                Reference referencia = new Reference("#" + elemento.GetAttribute(atributoId));
                referencia.AddTransform(new XmlDsigEnvelopedSignatureTransform());
                referencia.AddTransform(new XmlDsigC14NTransform());
                assinatura.AddReference(referencia);
                assinatura.KeyInfo = new KeyInfo();
                assinatura.KeyInfo.AddClause(new KeyInfoX509Data(certificado));
                assinatura.ComputeSignature();
                XmlElement xmlAssinatura = (XmlElement)doc.ImportNode(assinatura.GetXml(), true);
                if (tagAssinatura == null)
                    elemento.ParentNode.InsertAfter(xmlAssinatura, elemento);
                else
                    doc.GetElementsByTagName(tagAssinatura, "*")[0].AppendChild(xmlAssinatura);
            }
        }
    }

    public static class ValidadorXml
    {
        public static void ValidaXML(string ns, string arquivoSchema, XmlDocument doc)
        {
            XmlSchemaSet schemas = new XmlSchemaSet();
            schemas.Add(ns, Path.Combine(AppDomain.CurrentDomain.BaseDirectory, arquivoSchema));
            doc.Schemas = schemas;
            List<string> erros = new List<string>();
            doc.Validate((sender, e) => erros.Add(e.Message));
            if (erros.Count > 0)
                throw new XmlSchemaValidationException("XML inválido para " + arquivoSchema + ":" + Environment.NewLine + string.Join(Environment.NewLine, erros));
        }
    }
}
