using System;
using System.Collections;
using System.Windows.Forms;

namespace Evdelin
{
    /// <summary>ValideTreeNodeSorter supports user-defined sorting of the nodes of a TreeView control.</summary>
    internal sealed class ValideTreeNodeSorter : IComparer
    {
        public int Compare(object x, object y)
        {
            TreeNode tnx = x as TreeNode;
            TreeNode tny = y as TreeNode;

            // Only root-level nodes are ordered; any pair whose first node is nested compares as
            // equal. The comparison uses tnx alone, so it assumes both nodes are TreeNodes.
            if (tnx.Level > 0)
            {
                return 0;
            }

            // String.Compare here uses the current culture and is case-sensitive.
            return String.Compare(tnx.Text, tny.Text);
        }
    }

    /// <summary><em>Refering</em> to <em>ValideManager</em>.</summary>
    internal sealed class ValideRefering
    {

        /// <summary>Anchor name.</summary>
        internal readonly String anchor;

        internal readonly ValideLink valideLink;

        /// <summary>Line in current HTML document.</summary>
        internal readonly String referingLine;

        /// <summary>xml:lang value is defined.</summary>
        internal readonly String xmlLang;

        /// <summary>hreflang value is defined.</summary>
        internal readonly String hrefLang;

        /// <summary>type value is defined.</summary>
        internal readonly String hrefType;

        internal ValideRefering(String anchor, ValideLink valideLink, String referingLine, String xmlLang, String hrefLang, String hrefType)
        {
            this.anchor = anchor;
            this.valideLink = valideLink;
            this.referingLine = referingLine;
            this.xmlLang = xmlLang;
            this.hrefLang = hrefLang;
            this.hrefType = hrefType;
        }

    }
}
