/*
 * Exercises PELLERELWebService through HTTP form posts to localhost:8080 and checks the single
 * PellerelWSData row of each XML answer, then calls VDO3XML2File directly to check appending to
 * and overwriting a file.
 */
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Xunit;

namespace SyteLio.Tests
{
    // Corren contra el servicio que levanta ./run.sh test (nginx + fastcgi-mono-server4 y los stand-ins de stubs/).
    public class PELLERELWebServiceTests
    {
        /// <summary>
        /// Posts the four form fields to the named method and decodes the body as UTF-8; because
        /// username defaults to syteliodemo, most tests pass only the password, identifier type and
        /// identifier.
        /// </summary>
        static string Consulta(string metodo, string password, string tipo_identificador, string identificador, string username = "syteliodemo")
        {
            using (WebClient wc = new WebClient())
            {
                NameValueCollection form = new NameValueCollection {
                    { "username", username }, { "password", password },
                    { "tipo_identificador", tipo_identificador }, { "identificador", identificador } };
                return Encoding.UTF8.GetString(wc.UploadValues("http://localhost:8080/About/PELLERELWebService.asmx/" + metodo, form));
            }
        }

        static XElement PellerelWSData(string xml)
        {
            // Single throws unless the answer holds exactly one PellerelWSData element, so a
            // missing or repeated row fails the test here.
            return XDocument.Parse(xml).Descendants("PellerelWSData").Single();
        }

        [Fact]
        public void ConsultaCuit_devuelve_los_datos_de_la_persona()
        {
            XElement fila = PellerelWSData(Consulta("ConsultaCuit", "demo2026", "cuit", "20123456786"));
            Assert.Equal("PEREZ JUAN CARLOS", (string)fila.Element("razon_social"));
            Assert.Equal("850", (string)fila.Element("score"));
            Assert.Equal("V", (string)fila.Element("status"));
            // A second client, with its own user name and password, must get the same score for
            // the same CUIT.
            Assert.Equal("850", (string)PellerelWSData(Consulta("ConsultaCuit", "f1n&nc13r4", "cuit", "20123456786", "financiera")).Element("score"));
        }

        [Fact]
        public void ConsultaCuitXML_por_dni_devuelve_el_xml_de_la_persona()
        {
            // ConsultaCuitXML returns a whole XML document as text inside its answer element;
            // Value takes that text out so it can be checked for its ISO-8859-1 header and parsed
            // a second time.
            string miXML = XElement.Parse(Consulta("ConsultaCuitXML", "demo2026", "dni", "23456789")).Value;
            Assert.StartsWith("<?xml version='1.0' encoding='ISO-8859-1'?>", miXML);
            XElement fila = PellerelWSData(miXML);
            Assert.Equal("GOMEZ MARIA LAURA", (string)fila.Element("razon_social"));
            Assert.Equal("27234567891", (string)fila.Element("cuit"));
            Assert.Equal("420", (string)fila.Element("score"));
        }

        [Fact]
        public void Clave_incorrecta_devuelve_error_tras_una_consulta_buena()
        {
            // A good query for this CUIT runs first, so the rejected query that follows comes
            // after a successful one; its answer must still carry zero score, status R, the error
            // detail and the CUIT that was asked for.
            Consulta("ConsultaCuit", "demo2026", "cuit", "20345678902");
            XElement fila = PellerelWSData(Consulta("ConsultaCuit", "otra", "cuit", "20345678902"));
            Assert.Equal("0", (string)fila.Element("score"));
            Assert.Equal("R", (string)fila.Element("status"));
            Assert.Equal("Error en los parámetros ingresados", (string)fila.Element("detalle"));
            Assert.Equal("20345678902", (string)fila.Element("cuit"));
        }

        [Fact]
        public void VDO3XML2File_agrega_o_sobreescribe()
        {
            string log = Path.GetTempFileName();
            PELLERELWebService ws = new PELLERELWebService();
            ws.VDO3XML2File(log, "uno");
            ws.VDO3XML2File(log, "dos");
            Assert.Equal(new[] { "uno", "dos" }, File.ReadAllLines(log));
            // Passing true as the third argument must replace the file's contents rather than add
            // a line after them.
            ws.VDO3XML2File(log, "tres", true);
            Assert.Equal(new[] { "tres" }, File.ReadAllLines(log));
            File.Delete(log);
        }
    }
}
