/*
 * Checks that LinkedDictionary enumerates pairs, keys and values in insertion order, and that
 * removing a pair through ICollection needs both its key and its value to match.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Quantix.Tests
{
    public class LinkedDictionaryTests
    {
        [Fact]
        public void KeepsInsertionOrderThroughAddAndRemove()
        {
            var dictionary = new LinkedDictionary<string, int> { { "a", 1 }, { "b", 2 }, { "c", 3 } };
            dictionary.Remove("a");
            dictionary["d"] = 4;
            // Add on an existing key does not throw here: "b" keeps its place and its value
            // becomes 20, giving keys b, c, d with values 20, 3, 4.
            dictionary.Add("b", 20);

            Assert.Equal(new[] { "b", "c", "d" }, dictionary.Select(p => p.Key));
            Assert.Equal(new[] { "b", "c", "d" }, dictionary.Keys);
            Assert.Equal(new[] { 20, 3, 4 }, dictionary.Values);
        }

        [Fact]
        public void RemovingAPairRemovesOnlyAMatchingValue()
        {
            ICollection<KeyValuePair<string, int>> dictionary = new LinkedDictionary<string, int> { { "a", 1 }, { "b", 2 } };

            Assert.False(dictionary.Remove(new KeyValuePair<string, int>("a", 9)));
            Assert.Equal(2, dictionary.Count);
            Assert.True(dictionary.Remove(new KeyValuePair<string, int>("a", 1)));
            Assert.Equal(new[] { "b" }, ((IDictionary<string, int>)dictionary).Keys);
        }
    }
}
