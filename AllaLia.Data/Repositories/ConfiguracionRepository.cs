/*
 * Reads and writes key/value settings in the configuracion table. Obtener returns a single value,
 * and ObtenerTodos loads every row into a dictionary. Guardar upserts one key with ON
 * CONFLICT(clave), which needs clave to be unique or the primary key. GuardarVarios runs the same
 * upsert for each pair inside one transaction, so either all values are saved or none are.
 */
using System.Collections.Generic;
using Dapper;
using AllaLia.Core.Interfaces;
using AllaLia.Core.Models;

namespace AllaLia.Data.Repositories
{
    public class ConfiguracionRepository : RepositoryBase, IConfiguracionRepository
    {
        public ConfiguracionRepository(IDbConnectionFactory factory) : base(factory) { }

        public string Obtener(string clave)
        {
            using (var c = Open())
                return c.ExecuteScalar<string>("SELECT valor FROM configuracion WHERE clave = @clave", new { clave });
        }

        public Dictionary<string, string> ObtenerTodos()
        {
            var dict = new Dictionary<string, string>();
            using (var c = Open())
            {
                // Assigning through the indexer means a repeated key keeps its last value instead
                // of throwing.
                foreach (var item in c.Query<ConfiguracionItem>("SELECT clave, valor FROM configuracion"))
                    dict[item.Clave] = item.Valor;
            }
            return dict;
        }

        public void Guardar(string clave, string valor)
        {
            using (var c = Open())
                c.Execute(@"INSERT INTO configuracion (clave, valor) VALUES (@clave, @valor)
                            ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor", new { clave, valor });
        }

        public void GuardarVarios(IDictionary<string, string> valores)
        {
            using (var c = Open())
            using (var tx = c.BeginTransaction())
            {
                foreach (var kv in valores)
                    c.Execute(@"INSERT INTO configuracion (clave, valor) VALUES (@clave, @valor)
                                ON CONFLICT(clave) DO UPDATE SET valor = excluded.valor",
                              new { clave = kv.Key, valor = kv.Value }, tx);
                tx.Commit();
            }
        }
    }
}
