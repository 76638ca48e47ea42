/*
 * Declares cursor-style navigation over services and their properties: a service is reached by
 * first, next or name, and a property of a given service by first, next, name or id. Each Move
 * method reports success as a bool, and separate getters and setters read and write attributes of
 * the service or property.
 */
namespace CymeVio
{
    public interface IGfiCommsServices
    {
        bool   MoveFirstService();
        bool   MoveNextService();
        bool   MoveToServiceByName(string serviceName);
        void   SetServiceAttribute(string attribute, string val);
        string GetServiceAttribute(string attribute);

        //Table Properties
        bool   MoveFirstProperty(string serviceName);
        bool   MoveNextProperty();
        bool   MoveToPropertyByName(string serviceName, string propertyName);
        bool   MoveToPropertyById(string serviceName, string propertyId);
        void   SetPropertyAttribute(string attribute, string val);
        string GetPropertyAttribute(string attribute);

        //Property (Currently Selected Property)
        void   SetPropProperty(string property, string val);
        string GetPropProperty(string property);
    }
}
