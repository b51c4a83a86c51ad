/*
 * Read-only payload for a desktop-expiry notice: the desktop id, an ExpireIn count and a name are
 * set once in the constructor and exposed through getters.
 */
namespace Telvador
{
    public class DesktopExpireEventArgs
    {
        private string _id;

        private int _expireIn;

        private string _name;

        public string DesktopId
        {
            get { return _id; }
        }

        public int ExpireIn
        {
            get { return _expireIn; }
        }

        public string Name
        {
            get { return _name; }
        }

        public DesktopExpireEventArgs(string desktopId, int expireIn, string name)
        {
            _id = desktopId;
            _expireIn = expireIn;
            _name = name;
        }
    }
}
