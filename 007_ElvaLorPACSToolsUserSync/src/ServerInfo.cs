namespace ElvaLor.PACS.Tools.UserSync
{
    /// <summary>
    /// A database server as named on the command line, with the connection string of its
    /// DicomWebDB.
    /// </summary>
    public class ServerInfo
    {
        public ServerInfo(string server)
        {
            Server = server;
        }

        public string Server { get; }

        public string ConnectionString => string.Format("Server={0};Database=DicomWebDB;integrated security=SSPI", Server);

        public override string ToString()
        {
            return Server;
        }
    }
}
