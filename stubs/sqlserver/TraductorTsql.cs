// Part of the SQL Server stand-in: rewrites the T-SQL that the program and its schema script use
// into PostgreSQL, only as far as those statements need.
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace SqlServerStandIn
{
    internal static class TraductorTsql
    {
        public static string Traducir(string sql)
        {
            sql = Regex.Replace(sql, @"\bVARBINARY\s*\(\s*MAX\s*\)", "BYTEA", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bN?VARCHAR\s*\(\s*MAX\s*\)", "TEXT", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bDATETIME\b", "TIMESTAMP", RegexOptions.IgnoreCase);
            sql = Regex.Replace(sql, @"\bBIT\b", "SMALLINT", RegexOptions.IgnoreCase);
            // COALESCE takes its result type from all its arguments, whereas SQL Server's ISNULL
            // uses the first argument's type, so a longer replacement is not cut here as it would
            // be there.
            sql = Regex.Replace(sql, @"\bISNULL\s*\(", "COALESCE(", RegexOptions.IgnoreCase);
            sql = Convertir(sql);
            sql = OuterApply(sql);
            sql = Top(sql);
            return sql;
        }

        /// <summary>
        /// CONVERT(type, x) becomes CAST(x AS type); styles 103 and 8 become to_char with the same
        /// text layout. The last call is rewritten first, so a nested one is already done.
        /// </summary>
        private static string Convertir(string sql)
        {
            MatchCollection llamadas = Regex.Matches(sql, @"\bCONVERT\s*\(", RegexOptions.IgnoreCase);
            for (int i = llamadas.Count - 1; i >= 0; i--)
            {
                int abre = llamadas[i].Index + llamadas[i].Length - 1;
                int cierra = CierreDe(sql, abre);
                List<string> argumentos = Argumentos(sql.Substring(abre + 1, cierra - abre - 1));
                string tipo = argumentos[0].Trim();
                string valor = argumentos[1].Trim();
                string estilo = argumentos.Count > 2 ? argumentos[2].Trim() : "";
                string nuevo;
                // A style other than 103, 8 or 108 is dropped and the value only cast, whereas SQL
                // Server's CONVERT formats the value by the style it is given.
                if (estilo == "103") nuevo = "to_char(" + valor + ", 'DD/MM/YYYY')";
                else if (estilo == "8" || estilo == "108") nuevo = "to_char(" + valor + ", 'HH24:MI:SS')";
                else nuevo = "CAST(" + valor + " AS " + tipo + ")";
                sql = sql.Substring(0, llamadas[i].Index) + nuevo + sql.Substring(cierra + 1);
            }
            return sql;
        }

        /// <summary>
        /// OUTER APPLY (subquery) alias becomes LEFT JOIN LATERAL (subquery) alias ON TRUE.
        /// </summary>
        private static string OuterApply(string sql)
        {
            while (true)
            {
                Match apply = Regex.Match(sql, @"\bOUTER\s+APPLY\s*\(", RegexOptions.IgnoreCase | RegexOptions.RightToLeft);
                if (!apply.Success) return sql;
                int abre = apply.Index + apply.Length - 1;
                int cierra = CierreDe(sql, abre);
                Match alias = Regex.Match(sql.Substring(cierra + 1), @"^\s*(?:AS\s+)?(\w+)", RegexOptions.IgnoreCase);
                string resto = sql.Substring(cierra + 1 + alias.Length);
                sql = sql.Substring(0, apply.Index) + "LEFT JOIN LATERAL " + sql.Substring(abre, cierra - abre + 1) + " " + alias.Groups[1].Value + " ON TRUE" + resto;
            }
        }

        /// <summary>
        /// SELECT TOP n ... becomes SELECT ... LIMIT n, the LIMIT placed where that SELECT ends: at
        /// the parenthesis that closes its subquery, or at the end of the statement.
        /// </summary>
        private static string Top(string sql)
        {
            while (true)
            {
                // Only a literal count after TOP is rewritten; TOP with a variable, an expression
                // or PERCENT stays in the text, whereas SQL Server accepts those forms.
                Match top = Regex.Match(sql, @"\bSELECT\s+(DISTINCT\s+)?TOP\s*\(?\s*(\d+)\s*\)?\s+", RegexOptions.IgnoreCase | RegexOptions.RightToLeft);
                if (!top.Success) return sql;
                string inicio = "SELECT " + top.Groups[1].Value;
                int fin = FinDeConsulta(sql, top.Index + top.Length);
                string cuerpo = sql.Substring(top.Index + top.Length, fin - top.Index - top.Length).TrimEnd();
                sql = sql.Substring(0, top.Index) + inicio + cuerpo + " LIMIT " + top.Groups[2].Value + (fin < sql.Length && sql[fin] == ')' ? " " : "") + sql.Substring(fin);
            }
        }

        private static int FinDeConsulta(string sql, int desde)
        {
            int nivel = 0;
            for (int i = desde; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '\'') i = FinDeTexto(sql, i);
                else if (c == '(') nivel++;
                else if (c == ')')
                {
                    if (nivel == 0) return i;
                    nivel--;
                }
                else if (c == ';' && nivel == 0) return i;
            }
            return sql.Length;
        }

        private static int CierreDe(string sql, int abre)
        {
            int cierra = FinDeConsulta(sql, abre + 1);
            if (cierra < sql.Length && sql[cierra] == ')') return cierra;
            throw new FormatException("Paréntesis sin cerrar en: " + sql.Substring(abre));
        }

        private static int FinDeTexto(string sql, int abre)
        {
            for (int i = abre + 1; i < sql.Length; i++)
            {
                if (sql[i] != '\'') continue;
                if (i + 1 < sql.Length && sql[i + 1] == '\'') i++;
                else return i;
            }
            return sql.Length - 1;
        }

        private static List<string> Argumentos(string texto)
        {
            List<string> argumentos = new List<string>();
            int nivel = 0;
            int inicio = 0;
            for (int i = 0; i < texto.Length; i++)
            {
                char c = texto[i];
                if (c == '\'') i = FinDeTexto(texto, i);
                else if (c == '(') nivel++;
                else if (c == ')') nivel--;
                else if (c == ',' && nivel == 0)
                {
                    argumentos.Add(texto.Substring(inicio, i - inicio));
                    inicio = i + 1;
                }
            }
            argumentos.Add(texto.Substring(inicio));
            return argumentos;
        }
    }
}
