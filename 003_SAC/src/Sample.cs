/*
 * Holds a static Json method whose body is empty, with no state.
 */
using LibScanner;
using LibJson;
using Newtonsoft.Json;

namespace SAC
{
    class Sample
    {
        public static void Json()
        {
        }
    }
}
