/*
 * Declares a generic callback delegate that receives a key and its value.
 */
using System.Security.Permissions;

namespace NDesk.Options
{
    public delegate void OptionAction <TKey, TValue>(TKey key, TValue value);
}
