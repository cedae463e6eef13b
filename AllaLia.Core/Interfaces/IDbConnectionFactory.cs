using System.Data;

namespace AllaLia.Core.Interfaces
{
    public interface IDbConnectionFactory
    {
        /// <summary>Una conexión nueva y abierta; quien la pide la cierra.</summary>
        IDbConnection CreateOpenConnection();
    }
}
