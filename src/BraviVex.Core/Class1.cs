/*
 * Declares an empty public class with no members in the core namespace.
 */
namespace BraviVex.Core;

public class Class1
{

}
