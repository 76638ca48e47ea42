/*
 * Declares cursor-style access to options: move to the first, next or a named option, then get or
 * set attributes of the option reached.
 */
namespace CymeVio
{
    public interface IGfiCommsConfig
    {
        bool   MoveFirstOption();
        bool   MoveNextOption();
        bool   MoveToOptionByName(string optionName);
        void   SetOptionAttribute(string attribute, string val);
        string GetOptionAttribute(string attribute);
    }
}
