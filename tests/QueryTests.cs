/*
 * Exercises the query classes against the files a DataFolder provides. QueryBuilder is walked as a
 * three-level cursor of fields, each field's operators and each operator's values. QueryFilter is
 * driven through adding, editing, removing and saving queries and their lines, and fresh instances
 * check what each Save wrote. Every Move method returns false once its level runs out, and that is
 * what ends each walk loop here.
 */
using System.Collections.Generic;
using CymeVio;
using Xunit;

namespace Security.Tests
{
    public class QueryTests
    {
        [Fact]
        public void QueryBuilderWalksFieldsOperatorsAndValues()
        {
            using (new DataFolder())
            {
                QueryBuilder builder = new QueryBuilder();
                List<string> seen = new List<string>();
                // Each inner walk starts again under the current field or operator, so the flat
                // list records the tree depth first. The expected list is a first field whose one
                // operator holds three values, then a second field whose one operator has no
                // values.
                for (bool field = builder.MoveFirstField(); field; field = builder.MoveNextField())
                {
                    seen.Add(builder.GetFieldProperty("name"));
                    for (bool op = builder.MoveFirstOperator(); op; op = builder.MoveNextOperator())
                    {
                        seen.Add(builder.GetOperatorProperty("name"));
                        for (bool value = builder.MoveFirstValue(); value; value = builder.MoveNextValue())
                            seen.Add(builder.GetValueProperty("id"));
                    }
                }
                Assert.Equal(new[] { "Event", "is", "encryption", "invalidPassword", "deviceConnected", "User", "contains" }, seen);
                // Asking for a property named other after the walk gives an empty string rather
                // than null or an exception.
                Assert.Equal("", builder.GetFieldProperty("other"));
            }
        }

        [Fact]
        public void QueriesAndLinesAreAddedChangedRemovedAndSaved()
        {
            using (new DataFolder())
            {
                QueryFilter filter = new QueryFilter();
                // AddQuery returns false for this id instead of throwing, just as AddLine refuses
                // a repeated position below.
                Assert.False(filter.AddQuery("627a46391cc347209e7ce4680a901f66"));
                Assert.True(filter.AddQuery("q1"));
                // SetQueryProperty and SetLineProperty change the query or line added last, so
                // each Set call here depends on following its Add.
                Assert.True(filter.SetQueryProperty("name", "Alice's events"));
                Assert.True(filter.AddLine("1"));
                Assert.False(filter.AddLine("1"));
                Assert.True(filter.SetLineProperty("field", "user"));
                Assert.True(filter.AddLine("2"));
                Assert.True(filter.SetLineProperty("field", "event"));
                Assert.True(filter.Save());

                QueryFilter again = new QueryFilter();
                List<string> ids = new List<string>();
                for (bool query = again.MoveFirstQuery(); query; query = again.MoveNextQuery())
                    ids.Add(again.GetQueryProperty("id"));
                // Four queries come back with q1 last, so the file held three before this test and
                // Save appends new queries after them.
                Assert.Equal(4, ids.Count);
                Assert.Equal("q1", ids[3]);

                // An unknown id makes MoveToQuery return false; once it finds q1, the line and
                // property calls act on that query.
                Assert.False(again.MoveToQuery("none"));
                Assert.True(again.MoveToQuery("q1"));
                Assert.Equal("Alice's events", again.GetQueryProperty("name"));
                Assert.True(again.MoveFirstLine());
                Assert.Equal("user", again.GetLineProperty("field"));
                Assert.True(again.MoveNextLine());
                // The second line's position reads 2, matching the id passed to AddLine, and
                // MoveNextLine stops after it.
                Assert.Equal("2", again.GetLineProperty("position"));
                Assert.False(again.MoveNextLine());

                Assert.False(again.RemoveLine("9"));
                Assert.True(again.RemoveLine("1"));
                Assert.True(again.MoveFirstLine());
                Assert.Equal("event", again.GetLineProperty("field"));
                // A second RemoveQuery on the same id returns false. Save then writes both
                // removals, which the third instance confirms.
                Assert.True(again.RemoveQuery("8e36d2fe046b41ca82f3f479360dd947"));
                Assert.False(again.RemoveQuery("8e36d2fe046b41ca82f3f479360dd947"));
                Assert.True(again.Save());

                QueryFilter last = new QueryFilter();
                Assert.False(last.MoveToQuery("8e36d2fe046b41ca82f3f479360dd947"));
                Assert.True(last.MoveToQuery("q1"));
                Assert.True(last.MoveFirstLine());
                Assert.False(last.MoveNextLine());
            }
        }
    }
}
