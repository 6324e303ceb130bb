// Stand-ins, not the real servers, for running the webservice on a machine without them:
// - a SQL Server stand-in: TDS on localhost:1433, just enough for Mono's SqlClient; it hands each
//   stored-procedure call on to PostgreSQL as SELECT * FROM name(param => value, ...) and answers its rows.
// - a score server stand-in: HTTP on localhost:8081/score2.htm; it answers the score line of the person
//   asked for (CUIT or DNI) from padron.txt, for a client of clientes.txt.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;
using Npgsql;
using NpgsqlTypes;

namespace SyteLio.Stubs
{
    /// <summary>
    /// Listens for TDS on loopback port 1433 and runs the HTTP score server on a background task,
    /// giving each TDS client its own task that answers its messages until the connection drops.
    /// </summary>
    public static class Program
    {
        const string PgConn = "Host=localhost;Username=fide;Password=fide;Database=fide";
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        static readonly Dictionary<string, int> consultas = new Dictionary<string, int>();

        public static void Main()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 1433);
            listener.Start();
            Task.Run(ScoreServer);
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                Task.Run(() => Tds(client));
            }
        }

        #region SQL Server (TDS)

        static void Tds(TcpClient client)
        {
            using (client)
            using (NetworkStream net = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        byte type;
                        byte[] msg = Read(net, out type);
                        // Messages of any type other than these three, such as SQL batches, get no
                        // reply at all here, whereas SQL Server answers every batch it receives.
                        if (type == 0x12)
                        {
                            // PRELOGIN: VERSION 15.0, ENCRYPTION not supported
                            Send(net, new byte[] { 0, 0, 11, 0, 6, 1, 0, 17, 0, 1, 0xFF, 15, 0, 0, 0, 0, 0, 2 });
                        }
                        else if (type == 0x10)
                        {
                            // The login message is never read, so any user name and password are
                            // accepted, unlike SQL Server, which checks the credentials before it
                            // acknowledges a login.
                            Send(net, Login());
                        }
                        else if (type == 0x03)
                        {
                            Send(net, Rpc(msg));
                        }
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        static byte[] Read(Stream s, out byte type)
        {
            MemoryStream msg = new MemoryStream();
            byte[] head = new byte[8];
            do
            {
                s.ReadExactly(head);
                byte[] body = new byte[(head[2] << 8 | head[3]) - 8];
                s.ReadExactly(body);
                msg.Write(body);
            } while ((head[1] & 1) == 0);
            type = head[0];
            return msg.ToArray();
        }

        static void Send(Stream s, byte[] msg)
        {
            for (int at = 0; at < msg.Length; at += 4088)
            {
                int n = Math.Min(4088, msg.Length - at);
                s.Write(new byte[] { 4, (byte)(at + n == msg.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, 1, 0 });
                s.Write(msg, at, n);
            }
        }

        static byte[] Login()
        {
            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            byte[] prog = Encoding.Unicode.GetBytes("stub");
            w.Write((byte)0xAD);
            w.Write((ushort)(10 + prog.Length));
            w.Write(new byte[] { 1, 0x74, 0, 0, 4, (byte)(prog.Length / 2) });
            w.Write(prog);
            w.Write(new byte[] { 15, 0, 0, 0 });
            w.Write(new byte[] { 0xE3, 8, 0, 7, 5 });
            w.Write(Collation);
            w.Write((byte)0);
            Done(w, 0xFD, 0, 0);
            return ms.ToArray();
        }

        static byte[] Rpc(byte[] msg)
        {
            BinaryReader r = new BinaryReader(new MemoryStream(msg));
            r.BaseStream.Position = r.ReadInt32();
            string proc = Encoding.Unicode.GetString(r.ReadBytes(r.ReadUInt16() * 2));
            r.ReadUInt16();
            NpgsqlCommand cmd = new NpgsqlCommand();
            List<string> args = new List<string>();
            while (r.BaseStream.Position < msg.Length)
            {
                string name = Encoding.Unicode.GetString(r.ReadBytes(r.ReadByte() * 2)).TrimStart('@');
                r.ReadBytes(9); // status, NVARCHAR type, max length, collation
                ushort len = r.ReadUInt16();
                object value = len == 0xFFFF ? DBNull.Value : Encoding.Unicode.GetString(r.ReadBytes(len));
                cmd.Parameters.Add(new NpgsqlParameter(name, NpgsqlDbType.Unknown) { Value = value });
                args.Add(name + " => @" + name);
            }
            cmd.CommandText = "SELECT * FROM " + proc + "(" + string.Join(", ", args) + ")";

            MemoryStream ms = new MemoryStream();
            BinaryWriter w = new BinaryWriter(ms);
            try
            {
                using (NpgsqlConnection conn = new NpgsqlConnection(PgConn))
                {
                    conn.Open();
                    cmd.Connection = conn;
                    using (NpgsqlDataReader rd = cmd.ExecuteReader())
                    {
                        if (rd.FieldCount > 0)
                        {
                            w.Write((byte)0x81);
                            w.Write((ushort)rd.FieldCount);
                            for (int i = 0; i < rd.FieldCount; i++)
                            {
                                w.Write(0);
                                w.Write((ushort)1);
                                // Every result column is described as NVARCHAR and each value is
                                // sent as its invariant-culture text, unlike SQL Server, which
                                // sends each column in its own data type.
                                w.Write((byte)0xE7);
                                w.Write((ushort)8000);
                                w.Write(Collation);
                                w.Write((byte)rd.GetName(i).Length);
                                w.Write(Encoding.Unicode.GetBytes(rd.GetName(i)));
                            }
                            long rows = 0;
                            while (rd.Read())
                            {
                                rows++;
                                w.Write((byte)0xD1);
                                for (int i = 0; i < rd.FieldCount; i++)
                                {
                                    if (rd.IsDBNull(i))
                                    {
                                        w.Write((ushort)0xFFFF);
                                        continue;
                                    }
                                    byte[] text = Encoding.Unicode.GetBytes(Convert.ToString(rd.GetValue(i), CultureInfo.InvariantCulture));
                                    w.Write((ushort)text.Length);
                                    w.Write(text);
                                }
                            }
                            Done(w, 0xFF, 0x10, rows);
                        }
                    }
                }
                w.Write((byte)0x79);
                w.Write(0);
                Done(w, 0xFE, 0, 0);
            }
            catch (Exception e)
            {
                ms.SetLength(0);
                byte[] text = Encoding.Unicode.GetBytes(e.Message);
                w.Write((byte)0xAA);
                w.Write((ushort)(14 + text.Length));
                w.Write(50000);
                w.Write(new byte[] { 1, 16 });
                w.Write((ushort)e.Message.Length);
                w.Write(text);
                w.Write(new byte[] { 0, 0, 0, 0, 0, 0 });
                Done(w, 0xFE, 2, 0);
            }
            return ms.ToArray();
        }

        static void Done(BinaryWriter w, byte token, ushort status, long rows)
        {
            w.Write(token);
            w.Write(status);
            w.Write((ushort)0);
            w.Write(rows);
        }

        #endregion

        #region Servidor de score

        static void ScoreServer()
        {
            HttpListener http = new HttpListener();
            http.Prefixes.Add("http://localhost:8081/");
            http.Start();
            while (true)
            {
                HttpListenerContext ctx = http.GetContext();
                if (ctx.Request.Url.AbsolutePath == "/score2.htm")
                {
                    ctx.Response.OutputStream.Write(Encoding.UTF8.GetBytes(Score(ctx.Request.QueryString)));
                }
                else
                {
                    ctx.Response.StatusCode = 404;
                }
                ctx.Response.Close();
            }
        }

        // comienzo;id_cliente;nro_consulta_cliente;id_padron;respuesta;nombre;cuit;dni;puntaje;bandera;detalle
        static string Score(NameValueCollection q)
        {
            string[] cliente = Datos("clientes.txt").FirstOrDefault(c => c[1] == q["tonnom"]);
            string clave = q["CUIT"] != null ? "CUIT" : q["DNI"] != null ? "DNI" : null;
            string[] persona = Datos("padron.txt").FirstOrDefault(p => clave != null && p[clave == "CUIT" ? 2 : 3] == q[clave]);
            bool autenticado = cliente != null && cliente[2] == q["tonpasse"];
            string error = cliente == null ? "Cliente desconocido"
                : !autenticado ? "Clave incorrecta"
                : clave == null ? "Falta CUIT o DNI"
                : persona == null ? "Persona no encontrada en el padron" : null;
            int nro = 0;
            if (autenticado)
            {
                lock (consultas)
                {
                    consultas[cliente[0]] = nro = consultas.GetValueOrDefault(cliente[0]) + 1;
                }
            }
            string comienzo = DateTime.Now.ToString("yyyyMMddHHmmss");
            if (error != null)
            {
                return string.Join(";", comienzo, cliente == null ? "0" : cliente[0], nro, 0, "E", "", "", "", "", "", error);
            }
            return string.Join(";", comienzo, cliente[0], nro, persona[0], "A", persona[1], persona[2], persona[3], persona[4], persona[5], persona[6]);
        }

        static IEnumerable<string[]> Datos(string file)
        {
            return File.ReadAllLines(Path.Combine(AppContext.BaseDirectory, file)).Select(l => l.Split(';'));
        }

        #endregion
    }
}
