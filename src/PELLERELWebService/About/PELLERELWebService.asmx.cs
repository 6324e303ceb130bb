/*
 * Looks up a score for an identifier and returns it as a DataSet or as XML. FideScore drives each
 * lookup in four steps: it logs the request through a stored procedure, downloads a
 * semicolon-separated line from the URL in the "score" app setting, parses that line into the
 * instance fields, and stores the parsed values through a second procedure. It then returns the
 * rows a third procedure yields. Every data helper opens its own SqlConnection from the "conn" app
 * setting on each call. Two overloads write a text file, one appending and one replacing.
 */
using System;
using System.Linq;
using System.Web;
using System.Web.UI;
using System.Web.UI.WebControls;
using System.Web.Services;
using System.Configuration;
using System.Data;
using System.Data.SqlClient;
using System.Net;
using System.IO;

namespace SyteLio
{
    /// <summary>
    /// Webservice de Score Pellerel
    /// </summary>
    [WebService(Namespace = "http://wsdev.score.example/ScoreWS/",
        Name = "Pellerel Score Webservice")]
    [WebServiceBinding(ConformsTo = WsiProfiles.BasicProfile1_1)]
    public class PELLERELWebService : System.Web.Services.WebService
    {
        /// <summary>
        /// Result of the last lookup, filled by FideScore from the response parts; CleanVars resets
        /// them to "" or 0 at the start of every lookup.
        /// </summary>
        public string comienzo;
        public string respuesta;
        public string nombre;
        public string cuit;
        public string dni;
        public string puntaje;
        public string bandera;
        public string detalle;
        public int id_cliente;
        public int nro_consulta_cliente;
        public int id_padron_Fide;
        public static string[,] arrDetalle_pedidos = null;

        /// <summary>
        /// Returns the DataSet from FideScore unchanged; its table is named "PellerelWSData".
        /// </summary>
        [WebMethod]
        public DataSet ConsultaCuit(string username, string password, string tipo_identificador, string identificador)
        {
            return FideScore(username, password, tipo_identificador, identificador);
        }

        [WebMethod]
        public string ConsultaCuitXML(string username, string password, string tipo_identificador, string identificador)
        {
            // Puts an XML declaration in front of the DataSet's GetXml output and returns the
            // result as a plain string.
            return "<?xml version='1.0' encoding='ISO-8859-1'?>" + FideScore(username, password, tipo_identificador, identificador).GetXml();
        }

        #region Miembros privados de Aplicación

        /// <summary>
        /// Runs a stored procedure and returns the first column of its first row as an int. That
        /// value comes from ExecuteScalar, so the procedure must select a number.
        /// </summary>
        private int ExecuteSP_ReturnValue(string strStoreName, string[,] strParams )
        {
            SqlConnection theConnection = new SqlConnection(ConfigurationManager.AppSettings["conn"].ToString());
            try
            {
                theConnection.Close();
            }
            catch
            {
            }
            SqlCommand theCommand = new SqlCommand();
            theCommand.Connection = theConnection;
            theCommand.CommandType = CommandType.StoredProcedure;
            theCommand.CommandText = strStoreName;
            int i;
            for (i = 0; i < strParams.GetLength(0); i++)
            {
                // A row with an empty name is skipped, so callers can leave blank rows in the
                // array.
                if (strParams[i, 0] != "")
                {
                    theCommand.Parameters.Add(new SqlParameter(strParams[i, 0], strParams[i, 1]));
                }
            }
            SqlParameter retValParam = theCommand.Parameters.Add("@ReturnVal", SqlDbType.Int);
            retValParam.Direction = ParameterDirection.ReturnValue;
            theConnection.Open();
            // ExecuteScalar gives the first cell; it is converted through its string form, so a
            // non-numeric cell raises FormatException.
            int intValue = Convert.ToInt32(theCommand.ExecuteScalar().ToString());
            theConnection.Close();
            return intValue;
        }

        /// <summary>
        /// The steps run in order: the request id from the first procedure keys both the update and
        /// the answer, so a lookup cannot skip the logging step.
        /// </summary>
        private DataSet FideScore(string username, string password, string tipo_identificador, string identificador)
        {
            DataSet theDataset = null; 
            int idConsulta = 0;
            // Must run before parsing so that every string field is non-null for the ToString
            // calls when the update parameters are built.
            CleanVars();
            string[,] queryParams = {
				   {"@username",			username.ToString() },
				   {"@password",	        password.ToString() },
				   {"@tipo_identificador",  tipo_identificador.ToString().ToUpper()},
				   {"@identificador",   	identificador.ToString() }
				};
            idConsulta = ExecuteSP_ReturnValue("FIDE_WS_CLIENT_REQUEST", queryParams);
            string FIDEWebPage = "";
            // Each value is URL-encoded, and the uppercased identifier type becomes the query key.
            // For example, type "cuit" with identifier "20" ends the URL with "&CUIT=20".
            string FIDEWebPageUrl = ConfigurationManager.AppSettings["score"] + "?tonnom=" + HttpUtility.UrlEncode(username) + "&tonpasse=" + HttpUtility.UrlEncode(password) + "&" + HttpUtility.UrlEncode(tipo_identificador.ToUpper()) + "=" + HttpUtility.UrlEncode(identificador);
            
                
                using (WebClient wk = new WebClient())
                {
                    // A download failure throws out of FideScore after the request row has already
                    // been logged, so no update or answer follows.
                    FIDEWebPage = wk.DownloadString(FIDEWebPageUrl);
                }

                // Expected parts by position: 0 start marker, 1 client id, 2 client query number,
                // 3 registry id, 4 answer code, then name, cuit, dni, score, status and detail.
                string[] word = FIDEWebPage.Split(';');
                for (int i = 0; i < word.Length; i++)
                {
                    // The assignments run in index order, and the catch stops at the first part
                    // that is missing or not an integer. Earlier fields keep their parsed values
                    // and later ones keep their defaults. For example, "X;5" sets comienzo to "X"
                    // and id_cliente to 5, then word[2] throws.
                    try
                    {
                        comienzo = word[0].Trim();
                        id_cliente = Convert.ToInt32(word[1].Trim());
                        nro_consulta_cliente = Convert.ToInt32(word[2].Trim());
                        id_padron_Fide = Convert.ToInt32(word[3].Trim());
                        respuesta = word[4].Trim();

                        nombre = word[5].Trim();
                        cuit = word[6].Trim();
                        dni = word[7].Trim();
                        puntaje = word[8].Trim();
                        bandera = word[9].Trim();
                        detalle = word[10].Trim();
                    }
                    catch
                    {
                    }
                }
                // Any answer code other than "A" replaces the result fields with a rejection:
                // score "0", status "R", and cuit and dni both set to the submitted identifier.
                // This includes "" from a short response. The first four parsed fields stay as
                // they were.
                if (respuesta != "A")
                {
                    nombre = " ";
                    cuit = identificador;
                    dni = identificador;
                    puntaje = "0";
                    bandera = "R";
                    detalle = "Error en los parámetros ingresados";
                }
       
            
            // Every value goes in as a string; @remote_address and @country_code are always empty.
            string[,] queryParamsUpdate = {
				   {"@id_consulta",			 idConsulta.ToString()},
				   {"@comienzo",	         comienzo.ToString()},
				   {"@id_cliente",		     id_cliente.ToString()},
				   {"@nro_consulta_cliente",     nro_consulta_cliente.ToString()},
				   
                   {"@respuesta",            respuesta.ToString()},
				   {"@razon_social",	     nombre.ToString()},
				   {"@cuit",		         cuit.ToString()},
				   {"@dni",                  dni.ToString()},
				  
                   {"@score",		         puntaje.ToString()},
				   {"@status",		         bandera.ToString()},
				   {"@detalle",		         detalle.ToString()},
				   {"@remote_address",		 ""},
				   
                   {"@country_code",		 ""},
                   {"@id_padron",		     id_padron_Fide.ToString()}
				};
               // The update procedure runs for its effect; the DataSet it fills is replaced by the
               // answer query below.
               theDataset = VDO3SyncDataAccessSP("FIDE_WS_CLIENT_REQUEST_UPDATE", queryParamsUpdate, "PellerelWSData");

                string[,] queryParamsAnswer = {
				   {"@id_consulta",			 idConsulta.ToString() }
				};
            
                // The returned rows come from the answer procedure for this request id.
                theDataset = VDO3SyncDataAccessSP("FIDE_WS_CLIENT_ANSWER", queryParamsAnswer, "PellerelWSData");
            
            return theDataset;
        }

        /// <summary>
        /// Sets the same defaults the parse relies on for parts that are absent.
        /// </summary>
        private void CleanVars()
        {
            comienzo = "";
            id_cliente = 0;
            nro_consulta_cliente = 0;
            respuesta = "";
            nombre = "";
            cuit = "";
            dni = "";
            puntaje = "";
            bandera = "";
            detalle = "";
            id_padron_Fide = 0;
        }

        /// <summary>
        /// Runs a raw SQL string and returns its first cell as an int. Convert.ToInt32 gives 0 when
        /// no row comes back and throws InvalidCastException for a DBNull cell.
        /// </summary>
        private int VDO3StringSQL(string strSQL)
        {
            SqlConnection theConnection = new SqlConnection(ConfigurationManager.AppSettings["conn"].ToString());
            try
            {
                theConnection.Close();
            }
            catch
            {
            }
            theConnection.Open();
            SqlCommand theCommand = new SqlCommand();
            theCommand.Connection = theConnection;
            theCommand.CommandType = CommandType.Text;
            theCommand.CommandText = strSQL;
            int intValue = 0;
            intValue = Convert.ToInt32(theCommand.ExecuteScalar());
            theConnection.Close();
            return intValue;
        }

        /// <summary>
        /// Fills a new DataSet from a stored procedure, and a blank table name becomes "VDO3BGKWS".
        /// Unlike ExecuteSP_ReturnValue, this adds every parameter row, including ones with empty
        /// names. Further result sets get the name with 1, 2 and so on appended.
        /// </summary>
        private DataSet VDO3SyncDataAccessSP(string strStoreName, string[,] strParams, string daTableName)
        {
            SqlConnection theConnection = new SqlConnection(ConfigurationManager.AppSettings["conn"].ToString());
            if (daTableName == "")
            {
                daTableName = "VDO3BGKWS";
            }
             try
            {
                theConnection.Close();
            }
            catch
            {
            }
            theConnection.Open();
            SqlCommand theCommand = new SqlCommand();
            theCommand.Connection = theConnection;
            theCommand.CommandType = CommandType.StoredProcedure;
            theCommand.CommandText = strStoreName;
            int i;
            for (i = 0; i < strParams.GetLength(0); i++)
            {
                theCommand.Parameters.Add(new SqlParameter(strParams[i, 0], strParams[i, 1]));
            }
            SqlDataAdapter myAdapter = new SqlDataAdapter(theCommand);
            DataSet theDataset = new DataSet();
            myAdapter.Fill(theDataset, daTableName);
            theConnection.Close();
            return theDataset;
        }
        /// <summary>
        /// Returns an open reader; CommandBehavior.CloseConnection closes the connection when the
        /// caller closes the reader, so the caller owns that cleanup.
        /// </summary>
        private SqlDataReader VDO3SyncDataAccessSPCF(string strStoreName, string[,] strParams, string daTableName)
        {
            SqlConnection theConnection = new SqlConnection(ConfigurationManager.AppSettings["conn"].ToString());
            if (daTableName == "")
            {
                daTableName = "VDO3BGKWS";
            }
            try
            {
                theConnection.Close();
            }
            catch
            {
            }
            theConnection.Open();
            SqlCommand theCommand = new SqlCommand();
            theCommand.Connection = theConnection;
            theCommand.CommandType = CommandType.StoredProcedure;
            theCommand.CommandText = strStoreName;
            int i;
            for (i = 0; i < strParams.GetLength(0); i++)
            {
                theCommand.Parameters.Add(new SqlParameter(strParams[i, 0], strParams[i, 1]));
            }
            return theCommand.ExecuteReader(CommandBehavior.CloseConnection);
        }

        /// <summary>
        /// Appends one line to the file and creates it if absent. FileShare.ReadWrite lets other
        /// handles read and write it at the same time.
        /// </summary>
        public void VDO3XML2File(string LogFilePath, string Texto)
        {
            FileStream theFileStream = new FileStream(LogFilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite);
            StreamWriter streamWriter = new StreamWriter(theFileStream);
            streamWriter.WriteLine(Texto);
            streamWriter.Flush();
            streamWriter.Close();
        }
        /// <summary>
        /// Calling this overload replaces the file's contents whatever doOverWrite holds, because
        /// FileMode.Create truncates an existing file or creates a new one.
        /// </summary>
        public void VDO3XML2File(string LogFilePath, string Texto, bool doOverWrite)
        {
            FileStream theFileStream = new FileStream(LogFilePath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite);
            StreamWriter streamWriter = new StreamWriter(theFileStream);
            streamWriter.WriteLine(Texto);
            streamWriter.Flush();
            streamWriter.Close();

        }
        /// <summary>
        /// Fills the passed DataSet and returns that same instance. If a table with that name
        /// already exists, Fill adds the rows to it instead of making a new table.
        /// </summary>
        private DataSet VDO3DatasetAddTable(DataSet theDataset, string strStoreName, string[,] strParams, string daTableName)
        {
            SqlConnection theConnection = new SqlConnection(ConfigurationManager.AppSettings["conn"].ToString());
            if (daTableName == "")
            {
                daTableName = "VDO3BGKWS";
            }
            try
            {
                theConnection.Close();
            }
            catch
            {
            }
            theConnection.Open();
            SqlCommand theCommand = new SqlCommand();
            theCommand.Connection = theConnection;
            theCommand.CommandType = CommandType.StoredProcedure;
            theCommand.CommandText = strStoreName;
            int i;
            for (i = 0; i < strParams.GetLength(0); i++)
            {
                theCommand.Parameters.Add(new SqlParameter(strParams[i, 0], strParams[i, 1]));
            }
            SqlDataAdapter myAdapter = new SqlDataAdapter(theCommand);
            myAdapter.Fill(theDataset, daTableName);
            theConnection.Close();
            return theDataset;
        }

        #endregion
    }

}
