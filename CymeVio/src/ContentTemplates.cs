/*
 * Keeps a static list of text templates and moves it to and from the XML file at
 * Config.ContentTemplatesXml. Load replaces the whole list with one Template for each Template
 * element found under the root Templates element. Save rebuilds the file from the current list and
 * stores each Value as a CDATA section. Both methods log failures instead of throwing, and a
 * failed Load leaves an empty list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using GfiLogging;
using OpCommon.Extensions;

using System.Xml.Linq;

namespace CymeVio
{
    public static class ContentTemplates
    {
        /// <summary>
        /// Starts with an empty list, so code that reads Templates before Load sees no templates
        /// rather than null.
        /// </summary>
        static ContentTemplates()
        {
            Templates = new List<Template>();
        }

        public static List<Template> Templates { get; set; }

        public static void Load()
        {
            try
            {
                // Opening with FileMode.Open throws when the file is absent, so the catch leaves
                // an empty list. The stream itself is never read, because XDocument.Load opens the
                // path on its own.
                using (new FileStream(Config.ContentTemplatesXml, FileMode.Open, FileAccess.Read))
                {
                    var doc = XDocument.Load(Config.ContentTemplatesXml);

                    // Descendants matches Template elements at any depth below the root. If the
                    // root is not named Templates, Element returns null and the resulting
                    // exception empties the list.
                    Templates =
                        doc.Element("Templates")
                        .Descendants("Template")
                        .Select(
                            element =>
                            {
                                Guid guid = Guid.Empty;
                                TemplateType type = TemplateType.RegularExpression;
                                
                                // A missing attribute makes Attribute return null and .Value
                                // throw, which fails the whole load. An unparsable id gives
                                // Guid.Empty, and an unparsable type gives the enum's first
                                // member, RegularExpression. Type parsing ignores case, so
                                // "dictionary" gives Dictionary.
                                Guid.TryParse(element.Attribute("id").Value, out guid);
                                Enum.TryParse(element.Attribute("type").Value, true, out type);
                                
                                return new Template
                                {
                                    Description = element.Attribute("description").Value,
                                    Id = guid,
                                    Name = element.Attribute("name").Value,
                                    Type = type,
                                    Value = element.Value
                                };
                            })
                            .ToList();
                }
            }
            catch (Exception ex)
            {
                GFILog.LogError("Failed to load content templates from xml with error {0}", ex.Message);
                // A single malformed element discards every template, including any loaded
                // earlier.
                Templates = new List<Template>();
            }
        }

        public static void Save()
        {
            // An empty list is written too, so that deleted templates stay deleted.
            if (Templates == null) { return; }

            try
            {
                // The document is built before the file is opened, which empties it.
                var xDoc = new XDocument(
                    new XDeclaration("1.0","UTF-8","yes"),
                    new XElement("Templates",
                        Templates.Select(template => 
                            new XElement("Template",
                                new XAttribute("id", template.Id),
                                new XAttribute("name", template.Name),
                                new XAttribute("description", template.Description),
                                new XAttribute("type", template.Type),
                                new XCData(template.Value)))));

                using (var stream = new FileStream(Config.ContentTemplatesXml, FileMode.Create, FileAccess.Write))
                {
                    xDoc.Save(stream);
                    stream.Flush();
                }
            }
            catch (Exception ex)
            {
                GFILog.LogError("Failed to save content templates to xml with error {0}", ex.Message);
            }
            
        }

        public class Template
        {

            public Guid Id { get; set; }

            public string Name { get; set; }

            public string Description { get; set; }

            public TemplateType Type { get; set; }

            public string Value { get; set; }

            public override string ToString()
            {
                return Name;
            }

            /// <summary>
            /// Copies all five properties, Id included, so the target takes on the source's
            /// identity as well as its content.
            /// </summary>
            public void Merge(Template template)
            {
                Id = template.Id;
                Name = template.Name;
                Description = template.Description;
                Type = template.Type;
                Value = template.Value;
            }

        }

        public enum TemplateType
        {
            RegularExpression,

            Dictionary
        }

    }


}
