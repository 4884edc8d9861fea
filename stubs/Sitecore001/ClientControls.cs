// Stand-in for the oldest generation of the CMS host's client controls (Sitecore.ClientControls.*)
// used by part 001's pages: plain web controls in the host's page layout roles.
using System.Web.UI;
using System.Web.UI.WebControls;

namespace Sitecore.ClientControls
{
    /// <summary>A text shown as given (this host has one language).</summary>
    public class LocalText : Label
    {
    }

    /// <summary>The theme's stylesheet; this host has no themes, so nothing is linked.</summary>
    public class ThemedStylesheet : WebControl
    {
        protected override void Render(HtmlTextWriter writer)
        {
        }
    }

    public class Img : Image
    {
    }

    public class TaskPanel : Panel
    {
    }

    public class Taskbox : Panel
    {
    }

    public class TaskboxItem : Panel
    {
    }

    public class TaskOptions : Panel
    {
    }

    public class TaskBackground : Panel
    {
    }

    public class TaskHeadline : Label
    {
    }

    public class TaskMenuButton : HyperLink
    {
    }

    /// <summary>An empty spacer.</summary>
    public class Blank : WebControl
    {
    }
}

namespace Sitecore.Web.UI.HtmlControls
{
    /// <summary>The host's page state checker (on the host's login page, where no login is required
    /// yet, it has nothing to check and renders nothing).</summary>
    public class StateChecker : WebControl
    {
        protected override void Render(HtmlTextWriter writer)
        {
        }
    }
}
