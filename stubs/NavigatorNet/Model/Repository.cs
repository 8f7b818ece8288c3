// Stand-in for the navigator client library's Repository (IBM.ECM.NavigatorNet): a repository
// of a connected desktop, of type "p8" or "cm".
namespace IBM.ECM.NavigatorNet.Model
{
    public class Repository
    {
        internal Repository(Desktop desktop, string id, string type)
        {
            Desktop = desktop;
            Id = id;
            Type = type;
        }

        internal Desktop Desktop { get; private set; }
        public string Id { get; private set; }
        public string Type { get; private set; }
    }
}
