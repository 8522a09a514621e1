// Stands in for DryIoc (not served as a package): the types that the interfaces of 028's Container.cs
// name. Nothing here resolves through them, so they are declared empty.
namespace DryIoc
{
    public class Request
    {
    }

    public class Factory
    {
    }

    public class ReflectionFactory : Factory
    {
    }

    public class Rules
    {
    }

    public class FactoryMethod
    {
    }

    public class ParameterServiceInfo
    {
    }

    public class PropertyOrFieldServiceInfo
    {
    }

    public class ServiceRegistrationInfo
    {
    }

    public class ServiceDetails
    {
    }
}
