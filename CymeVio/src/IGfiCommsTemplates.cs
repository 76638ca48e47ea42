/*
 * Declares cursor-style navigation over templates by first, next or name, with getters and setters
 * for a template's attributes and properties.
 */
namespace CymeVio
{
    public interface IGfiCommsTemplates
    {
        bool   MoveFirstTemplate();
        bool   MoveNextTemplate();
        bool   MoveToTemplateByName(string templateName);
        void   SetTemplateAttribute(string attribute, string val);
        string GetTemplateAttribute(string attribute);
        void   SetTemplateProperty(string property, string val);
        string GetTemplateProperty(string property);
    }
}
