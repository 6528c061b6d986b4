/*
 * Stand-in for the Lucene.Net.ObjectMapping library (not served), on Lucene.Net 4.8: maps an object
 * to a Document and back. The object travels as JSON in one stored field; its type goes in another,
 * and each top-level scalar property is indexed as an exact, unanalysed term so that it can be
 * searched for.
 */
using System;
using Lucene.Net.Documents;
using Lucene.Net.Index;
using Lucene.Net.Search;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Lucene.Net.ObjectMapping
{
    public static class ObjectMappingExtensions
    {
        private const string TypeField = "$type";
        private const string JsonField = "$json";

        public static Document ToDocument<T>(this T obj)
        {
            var json = JObject.FromObject(obj);
            var document = new Document
            {
                new StringField(TypeField, typeof(T).FullName, Field.Store.YES),
                new StoredField(JsonField, json.ToString(Formatting.None))
            };
            foreach (var property in json.Properties())
            {
                if (property.Value is JValue value && value.Value != null)
                    document.Add(new StringField(property.Name, Convert.ToString(value.Value, System.Globalization.CultureInfo.InvariantCulture), Field.Store.NO));
            }
            return document;
        }

        public static T ToObject<T>(this Document document)
        {
            return JsonConvert.DeserializeObject<T>(document.Get(JsonField));
        }

        /// <summary>Searches only among the documents that were mapped from a T.</summary>
        public static TopDocs Search<T>(this IndexSearcher searcher, Query query, int numberOfResults)
        {
            var typed = new BooleanQuery
            {
                { query, Occur.MUST },
                { new TermQuery(new Term(TypeField, typeof(T).FullName)), Occur.MUST }
            };
            return searcher.Search(typed, numberOfResults);
        }
    }
}
