/*
 * Holds one row of the Server table as read by FindInDatabase.
 */
namespace WpfApp3
{
    public class Server
    {
        public string Id { get; set; }
        public string Host { get; set; }
        public string SystemUniqueId { get; set; }
        public string MacAddress { get; set; }
    }

}
