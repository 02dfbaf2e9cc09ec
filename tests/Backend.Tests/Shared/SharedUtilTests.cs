using System.Collections.Generic;
using System.Linq;
using Pellara.Office365;
using Pellara.Office365.Exchange.Util;
using Pellara.Office365.Util;
using Xunit;

namespace Backend.Tests.Shared
{
    public class SharedUtilTests
    {
        [Fact]
        public void UriEx_EqualsIgnoringCaseAndTrailingSlash()
        {
            var pool = new Dictionary<UriEx, int> { { new UriEx("https://t.sharepoint.com/sites/A/"), 1 } };
            Assert.True(pool.ContainsKey("https://T.sharepoint.com/sites/a"));
            Assert.True(new UriEx("/sites/a") == "/SITES/A/");
            Assert.False(new UriEx("/sites/a") == "/sites/ab");
            string s = UriEx.Combine("/sites/a/", "/Lists/");
            Assert.Equal("/sites/a/Lists", s);
        }

        [Fact]
        public void UriEx_SubAndRelations()
        {
            Assert.True(UriEx.Sub("https://t.sharepoint.com/sites/a", "/sites/a", false, out UriEx host));
            Assert.Equal("https://t.sharepoint.com", host.ToString());
            Assert.True(UriEx.Sub("/sites/a/Lists/L/f/x.jpg", "/sites/a/lists/l", true, out UriEx rest));
            Assert.Equal("f/x.jpg", rest.ToString());
            Assert.False(UriEx.Sub("/sites/a/Lists/Long/x", "/sites/a/Lists/L", true, out rest));

            Assert.Equal(UriEx.UrlRelationShipDetail.Same, UriEx.GetUrlRelationShipDetail("https://t/sites/a/", "https://T/sites/a"));
            Assert.Equal(UriEx.UrlRelationShipDetail.Parent, UriEx.GetUrlRelationShipDetail("https://t/sites/a", "https://t/sites/a/b/c", out int levels));
            Assert.Equal(2, levels);
            Assert.Equal(UriEx.UrlRelationShipDetail.Child, UriEx.GetUrlRelationShipDetail("https://t/sites/a/b", "https://t/sites/a"));
            Assert.Equal(UriEx.UrlRelationShipDetail.Unrelated, UriEx.GetUrlRelationShipDetail("https://t/sites/a", "https://t/sites/ab"));
            Assert.True(UriEx.GetClosest(1, 2));
        }

        private class Item
        {
            public string Id;
            public string Parent;
        }

        [Fact]
        public void Tree_LinksNodesAddedBeforeTheirParentAndListsParentsFromTheRoot()
        {
            var tree = new Tree<Item, string>(i => i.Parent, i => i.Id, new TreeNode<Item, string> { Data = new Item { Id = "r" } });
            tree.AddNode(new Item { Id = "c", Parent = "b" }, -1);
            tree.AddNode(new Item { Id = "b", Parent = "r" }, -1);
            tree.UpdateComplete();

            Assert.Equal(3, tree.Count);
            Assert.Equal(new[] { "r", "b" }, tree.GetParents(new Item { Id = "c" }, false).Select(n => n.Key));
            Assert.Equal(new[] { "r", "b", "c" }, tree.GetParents(new Item { Id = "c" }, true).Select(n => n.Key));
            Assert.Equal(2, tree.GetNode("c").Level);
            Assert.Null(tree.GetParents(new Item { Id = "x" }, false));
            var levels = new List<string>();
            TreeNode<Item, string>.EnumerateDescendant(tree.Root, nodes => levels.Add(string.Join(",", nodes.Select(n => n.Key))));
            Assert.Equal(new[] { "b", "c" }, levels);
        }

        [Fact]
        public void CollectionUtil_CompareSplitsKeys()
        {
            var server = new[] { "a", "b", "c" }.Dic_ConvertToDictionary(s => s);
            CollectionUtil.Dic_CompareTwoDictionary(server, new[] { "b", "c", "d" }, out var common, out var onlyInOther, out var onlyInDic);
            Assert.Equal(new[] { "b", "c" }, common);
            Assert.Equal(new[] { "d" }, onlyInOther);
            Assert.Equal(new[] { "a" }, onlyInDic);
            Assert.True(CompareUtil.Compare(1, 2, null));
            Assert.False(CompareUtil.Compare("x", "x", () => Assert.Fail("equal values")));
        }
    }
}
