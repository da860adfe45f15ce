/*
 * Declares an empty class with only a public parameterless constructor.
 */
namespace OpenTokenModule
{
    class Constants
    {
        public Constants() { }
    }
}
