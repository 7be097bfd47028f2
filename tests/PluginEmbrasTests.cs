/*
 * Exercises the integrator's command-line entry point and the plugin class against a local NFS-e
 * web service that is started on a free loopback port for every test. xUnit builds a new instance
 * per test, so the constructor clears the log and the "lotes" folder and starts the server, and
 * Dispose stops it. Tests that query or cancel first send the fixture lot so the server holds a
 * note to find. The remaining tests call plugin methods directly on objects read from the fixture
 * XML files, to check error replies, schema validation, number formatting and field conversion.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Xml.Schema;
using nfsetipos;
using Xunit;

public class PluginEmbrasTests : IDisposable
{
    private readonly ws_embras.ServidorNfse servidor = new ws_embras.ServidorNfse();
    private readonly string url;

    public PluginEmbrasTests()
    {
        // Relative names such as the fixture XML files, the log and "lotes" must resolve against
        // the test output folder, whatever directory the runner started in.
        Directory.SetCurrentDirectory(AppDomain.CurrentDomain.BaseDirectory);
        // The signed-send test reads this log, so it must contain only the current test's entries;
        // File.Delete does not throw when the file is absent.
        File.Delete("integrador_nfse.log");
        // Removed recursively so that nothing left by an earlier test carries over into this one.
        if (Directory.Exists("lotes")) Directory.Delete("lotes", true);
        // Port 0 makes the OS pick a free port; the listener is stopped at once so that the server
        // can bind the same port through the URL built from it.
        TcpListener livre = new TcpListener(IPAddress.Loopback, 0);
        livre.Start();
        url = "http://127.0.0.1:" + ((IPEndPoint)livre.LocalEndpoint).Port + "/";
        livre.Stop();
        servidor.Inicia(url);
    }

    public void Dispose()
    {
        servidor.Para();
    }

    /// <summary>
    /// Runs Main in-process with Console.Out redirected and returns everything it printed; it also
    /// fails the test unless the exit code is 0. The finally block restores the console even when
    /// Main throws or the assertion fails, because Console.Out is shared by the whole process.
    /// </summary>
    private static string Integrador(params string[] args)
    {
        StringWriter saida = new StringWriter();
        TextWriter console = Console.Out;
        Console.SetOut(saida);
        try { Assert.Equal(0, integrador.Program.Main(args)); }
        finally { Console.SetOut(console); }
        return saida.ToString();
    }

    private string EnviaLote()
    {
        // Sends the fixture lot without the certificate arguments so that a later query or
        // cancellation in the same test has a lot on the server.
        return Integrador("EnviarLoteRps", "envio_lote.xml", url);
    }

    [Fact]
    public void Versao_e_URLs()
    {
        Assert.Equal("4", Integrador("Versao").Trim());
        Assert.Equal("LINK DE PRODUCAO" + Environment.NewLine + "LINK DE HOMOLOGACAO", Integrador("RetornaURLs").Trim());
    }

    [Fact]
    public void EnviarLoteRps_assinado_e_aceito()
    {
        // The two extra arguments are the test certificate file and its password.
        string resposta = Integrador("EnviarLoteRps", "envio_lote.xml", url, "certificado_teste.pfx", "1234");

        Assert.Contains("<NumeroLote>1</NumeroLote>", resposta);
        Assert.Contains("<Protocolo>1.A</Protocolo>", resposta);
        string log = File.ReadAllText("integrador_nfse.log");
        // Takes the log text from the signed-envelope entry up to the first "RESPOSTA" marker and
        // expects exactly three signatures in it.
        int inicio = log.IndexOf("ENVIO assinado");
        string assinado = log.Substring(inicio, log.IndexOf("RESPOSTA") - inicio);
        Assert.Equal(3, Regex.Matches(assinado, "<SignatureValue>").Count);
    }

    [Fact]
    public void EnviarLoteRpsSincrono_nao_implementado()
    {
        // The command still exits with 0; the lack of support is reported only inside a
        // ListaMensagemRetorno that names the operation.
        string resposta = Integrador("EnviarLoteRpsSincrono", "envio_lote.xml", url);

        Assert.Contains("<ListaMensagemRetorno", resposta);
        Assert.Contains("EnviarLoteRpsSincrono", resposta);
    }

    [Fact]
    public void ConsultarLoteRps_do_protocolo_enviado()
    {
        EnviaLote();

        string resposta = Integrador("ConsultarLoteRps", "envio_consultar_lote.xml", url);

        Assert.Contains("<Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse><Numero>1</Numero>", resposta);
    }

    [Fact]
    public void ConsultarNfseRps_acha_a_nfse()
    {
        EnviaLote();

        string resposta = Integrador("ConsultarNfseRps", "envio_consultar_rps.xml", url);

        Assert.Contains("<InfNfse><Numero>1</Numero>", resposta);
        Assert.Contains("<IdentificacaoRps><Numero>1</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps>", resposta);
    }

    [Fact]
    public void ConsultarNfse_por_faixa_acha_a_nfse()
    {
        EnviaLote();

        string resposta = Integrador("ConsultarNfse", "envio_consultar_nfse.xml", url);

        Assert.Contains("<ConsultarNfseFaixaResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><ListaNfse><CompNfse><Nfse><InfNfse><Numero>1</Numero>", resposta);
    }

    [Fact]
    public void CancelarNfse_cancela()
    {
        EnviaLote();

        string resposta = Integrador("CancelarNfse", "envio_cancelar.xml", url);

        Assert.Contains("<RetCancelamento xmlns=\"\">", resposta);
        Assert.Contains("<InfPedidoCancelamento Id=\"cancelamento1\">", resposta);
        Assert.Contains("<DataHora>", resposta);
    }

    [Fact]
    public void Recusas_da_prefeitura_chegam_como_ListaMensagemRetorno()
    {
        EnviaLote();
        // The first send is accepted, but sending the same lot again must come back as a message
        // list with code E10 rather than as a protocol.
        Assert.Contains("<ListaMensagemRetorno><MensagemRetorno><Codigo>E10</Codigo>", EnviaLote());

        Integrador("CancelarNfse", "envio_cancelar.xml", url);
        // Only the second cancellation of the same note is checked: it must carry code E50 and no
        // RetCancelamento.
        string resposta = Integrador("CancelarNfse", "envio_cancelar.xml", url);
        Assert.DoesNotContain("RetCancelamento", resposta);
        Assert.Contains("<Codigo>E50</Codigo>", resposta);
    }

    [Fact]
    public void ConsultarLoteRps_de_protocolo_desconhecido()
    {
        // Le loads the fixture into the envelope object, and the protocol is then replaced by one
        // the server never issued; the plugin is called directly, with null as its fourth
        // argument, and writes its reply into the ref string.
        BeltaroConsultarLoteRpsEnvio envio = integrador.Program.Le<BeltaroConsultarLoteRpsEnvio>("envio_consultar_lote.xml");
        envio.ConsultarLoteRpsEnvio.Protocolo = "999.Z";
        string resposta = "";

        new plugins.plugin_embras().BeltaroConsultarLoteRps(envio, url, null, ref resposta);

        Assert.Contains("<Situacao>1</Situacao>", resposta);
        Assert.Contains("<Codigo>E99</Codigo>", resposta);
    }

    [Fact]
    public void Envio_que_o_schema_recusa_nao_sai()
    {
        BeltaroConsultarNfseEnvio envio = integrador.Program.Le<BeltaroConsultarNfseEnvio>("envio_consultar_nfse.xml");
        // A non-numeric start number breaks the schema, so the call must throw
        // XmlSchemaValidationException instead of returning a reply.
        envio.ConsultarNfseFaixaEnvio.Faixa.NumeroNfseInicial = "2026-primeira";
        string resposta = "";

        Assert.Throws<XmlSchemaValidationException>(() => new plugins.plugin_embras().BeltaroConsultarNfse(envio, url, null, ref resposta));
    }

    [Fact]
    public void Numero_da_nfse_segue_numeroNotaPrefeitura()
    {
        // The same note is formatted for two different second arguments: one keeps the full
        // fifteen-digit number, the other reduces 202600000000007 to 7.
        string nfse = "<CompNfse><Nfse><InfNfse><Numero>202600000000007</Numero><CodigoVerificacao>X1</CodigoVerificacao>" +
                      "<DataEmissao>2026-12-14T10:00:00</DataEmissao><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico><Rps>" +
                      "<IdentificacaoRps><Numero>1</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps></Rps>" +
                      "</InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse>";

        Assert.Contains("<Numero>202600000000007</Numero>", plugins.plugin_embras.MontaCompNfse(nfse, "11222333000181"));
        Assert.Contains("<Numero>7</Numero>", plugins.plugin_embras.MontaCompNfse(nfse, "99888777000166"));
    }

    [Fact]
    public void Conversao_do_tomador_e_do_pais()
    {
        BeltaroEnviarLoteRpsEnvio envio = integrador.Program.Le<BeltaroEnviarLoteRpsEnvio>("envio_lote.xml");
        // Only the second RPS is changed, with ExigibilidadeISS 4 and a country code in its
        // complement, so the first RPS serves as the control case.
        envio.EnviarLoteRpsEnvio.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico.Servico.ExigibilidadeISS = 4;
        envio.ComplementoServicos[1].Servico.CodigoPais = "2496";

        nfse_embras.EnviarLoteRpsSincronoEnvio convertido = new plugins.plugin_embras().ConverteEnviarLoteRpsSincronoEnvio(envio);

        nfse_embras.tcInfDeclaracaoPrestacaoServico mesmoMunicipio = convertido.LoteRps.ListaRps[0].InfDeclaracaoPrestacaoServico;
        nfse_embras.tcInfDeclaracaoPrestacaoServico exportacao = convertido.LoteRps.ListaRps[1].InfDeclaracaoPrestacaoServico;
        Assert.Equal("67890", mesmoMunicipio.Tomador.IdentificacaoTomador.InscricaoMunicipal);
        Assert.Null(exportacao.Tomador.IdentificacaoTomador.InscricaoMunicipal);
        // The first RPS ends up with 1058 as its country code, while the second keeps the 2496 set
        // above.
        Assert.Equal("1058", mesmoMunicipio.Servico.CodigoPais);
        Assert.Equal("2496", exportacao.Servico.CodigoPais);
    }

    [Fact]
    public void Conversao_da_nfse_da_prefeitura_leva_valores_e_retencao()
    {
        string xml = "<ConsultarLoteRpsResposta xmlns=\"http://www.abrasf.org.br/nfse.xsd\"><Situacao>4</Situacao><ListaNfse><CompNfse><Nfse><InfNfse>" +
                     "<Numero>1</Numero><DataEmissao>2026-12-14T10:00:00</DataEmissao><PrestadorServico /><DeclaracaoPrestacaoServico><InfDeclaracaoPrestacaoServico>" +
                     "<Rps><IdentificacaoRps><Numero>1</Numero><Serie>A</Serie><Tipo>1</Tipo></IdentificacaoRps><DataEmissao>2026-12-14</DataEmissao></Rps>" +
                     "<Competencia>2026-12-14</Competencia><Servico><Valores><ValorServicos>100</ValorServicos><ValorPis>0.65</ValorPis><ValorIss>5</ValorIss>" +
                     "<Aliquota>5</Aliquota><DescontoCondicionado>2</DescontoCondicionado></Valores><IssRetido>1</IssRetido><ResponsavelRetencao>2</ResponsavelRetencao>" +
                     "</Servico></InfDeclaracaoPrestacaoServico></DeclaracaoPrestacaoServico></InfNfse></Nfse></CompNfse></ListaNfse></ConsultarLoteRpsResposta>";
        // XmlSerializer turns the sample reply into the plugin's response type, and the raw XML is
        // passed as well in the next call.
        nfse_embras.ConsultarLoteRpsResposta prefeitura = (nfse_embras.ConsultarLoteRpsResposta)
            new System.Xml.Serialization.XmlSerializer(typeof(nfse_embras.ConsultarLoteRpsResposta)).Deserialize(new StringReader(xml));

        ConsultarLoteRpsResposta convertida = new plugins.plugin_embras().ConverteConsultarLoteRpsResposta(prefeitura, xml);

        tcDadosServico servico = ((ConsultarLoteRpsRespostaListaNfse)convertida.Item).CompNfse[0].Nfse.InfNfse.DeclaracaoPrestacaoServico.InfDeclaracaoPrestacaoServico.Servico;
        // The Specified flags must be true; otherwise XmlSerializer would leave these optional
        // values out when the converted response is serialized.
        Assert.True(servico.Valores.ValorPisSpecified && servico.Valores.ValorIssSpecified && servico.Valores.DescontoCondicionadoSpecified);
        Assert.Equal(0.65m, servico.Valores.ValorPis);
        Assert.Equal(5m, servico.Valores.Aliquota);
        Assert.Equal(2m, servico.Valores.DescontoCondicionado);
        Assert.True(servico.ResponsavelRetencaoSpecified);
        Assert.Equal(2, servico.ResponsavelRetencao);
    }
}
