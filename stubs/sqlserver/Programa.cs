// Stand-in for the faculty's SQL Server, which can't be had here: it listens on 127.0.0.1:1433,
// speaks the part of TDS 7.4 that System.Data.SqlClient uses, and hands every statement to
// PostgreSQL, which does the real work. On start it creates a fresh database from the schema
// script (database/esquema.sql) and the sample data (stubs/sqlserver/datos.sql).
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    internal static class Programa
    {
        private static void Main(string[] args)
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
            string raiz = args.Length > 0 ? args[0] : Directory.GetCurrentDirectory();
            string servidor = Environment.GetEnvironmentVariable("SIAE_POSTGRES") ?? "Host=127.0.0.1;Port=5432;Username=siae;Password=siae";
            BaseDatos baseDatos = new BaseDatos(servidor, "siae");
            baseDatos.Crear(Path.Combine(raiz, "database", "esquema.sql"), Path.Combine(raiz, "stubs", "sqlserver", "datos.sql"));
            TcpListener escucha = new TcpListener(IPAddress.Loopback, 1433);
            escucha.Start();
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:1433");
            while (true)
            {
                TcpClient cliente = escucha.AcceptTcpClient();
                Thread hilo = new Thread(delegate() { new SesionTds(cliente, baseDatos).Atender(); });
                hilo.IsBackground = true;
                hilo.Start();
            }
        }
    }
}
