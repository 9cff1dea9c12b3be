/*
 * Declares an empty class; FacadeServices exposes a property of this type.
 */
namespace UIServices
{
    class CustomerAccountControl
    {
    }
}
