using System.Data.Entity;
namespace Velvebex.P2pServer.Models.DAL
{
    public class P2pServerContext : DbContext
    {
        static P2pServerContext()
        {
            // The schema comes from schema.sql; the database is never created or checked by EF.
            Database.SetInitializer<P2pServerContext>(null);
        }

        public P2pServerContext() : base("name=P2pServerContext")
        {
        }

        public P2pServerContext(string nameOrConnectionString) : base(nameOrConnectionString)
        {
        }

        public DbSet<Device> Devices { get; set; }
   }
}
