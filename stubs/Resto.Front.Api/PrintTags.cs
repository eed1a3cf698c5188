// Stand-in for the POS host's receipt print tags, which no registry serves: each tag is an XElement
// that the host's printer renders.
using System.Xml.Linq;

namespace Resto.Framework.Common.Print.Tags.Xml
{
    public class Center : XElement
    {
        public Center(object content) : base("center", content)
        {
        }
    }

    public class F0 : XElement
    {
        public F0(string text) : base("f0", text)
        {
        }
    }

    public class F1 : XElement
    {
        public F1(string text) : base("f1", text)
        {
        }
    }

    public class F2 : XElement
    {
        public F2(string text) : base("f2", text)
        {
        }
    }

    public class QRCode : XElement
    {
        public QRCode(string text) : base("qrcode", text)
        {
        }
    }

    public class Pagecut : XElement
    {
        public Pagecut() : base("pagecut")
        {
        }
    }
}
