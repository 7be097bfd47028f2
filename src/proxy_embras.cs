// SOAP 1.1 client of the municipality's NFS-e web service (document/literal, wrapped).
using System.Web.Services;
using System.Web.Services.Protocols;
using System.Xml.Serialization;

namespace proxy_embras
{
    [WebServiceBinding(Name = "NfseWSServiceSoapBinding", Namespace = NS)]
    public class NfseWSService : SoapHttpClientProtocol
    {
        private const string NS = "http://nfse.abrasf.org.br";

        [SoapDocumentMethod(NS + "/RecepcionarLoteRpsSincrono", RequestNamespace = NS, ResponseNamespace = NS,
            RequestElementName = "RecepcionarLoteRpsSincronoRequest", ResponseElementName = "RecepcionarLoteRpsSincronoResponse")]
        [return: XmlElement("outputXML")]
        public string RecepcionarLoteRpsSincrono(string nfseCabecMsg, string nfseDadosMsg)
        {
            // Invoke looks up the SOAP metadata by this method's name, so the string must match
            // it, and element [0] of the returned array is the outputXML value. Both arguments
            // travel as escaped text, which is why ServidorNfse reads nfseDadosMsg with .Value and
            // parses it again.
            return (string)Invoke("RecepcionarLoteRpsSincrono", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod(NS + "/ConsultarLoteRps", RequestNamespace = NS, ResponseNamespace = NS,
            RequestElementName = "ConsultarLoteRpsRequest", ResponseElementName = "ConsultarLoteRpsResponse")]
        [return: XmlElement("outputXML")]
        public string ConsultarLoteRps(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("ConsultarLoteRps", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod(NS + "/ConsultarNfsePorRps", RequestNamespace = NS, ResponseNamespace = NS,
            RequestElementName = "ConsultarNfsePorRpsRequest", ResponseElementName = "ConsultarNfsePorRpsResponse")]
        [return: XmlElement("outputXML")]
        public string ConsultarNfsePorRps(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("ConsultarNfsePorRps", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod(NS + "/ConsultarNfsePorFaixa", RequestNamespace = NS, ResponseNamespace = NS,
            RequestElementName = "ConsultarNfsePorFaixaRequest", ResponseElementName = "ConsultarNfsePorFaixaResponse")]
        [return: XmlElement("outputXML")]
        public string ConsultarNfsePorFaixa(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("ConsultarNfsePorFaixa", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }

        [SoapDocumentMethod(NS + "/CancelarNfse", RequestNamespace = NS, ResponseNamespace = NS,
            RequestElementName = "CancelarNfseRequest", ResponseElementName = "CancelarNfseResponse")]
        [return: XmlElement("outputXML")]
        public string CancelarNfse(string nfseCabecMsg, string nfseDadosMsg)
        {
            return (string)Invoke("CancelarNfse", new object[] { nfseCabecMsg, nfseDadosMsg })[0];
        }
    }
}
