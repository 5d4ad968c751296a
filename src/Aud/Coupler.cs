/*
 * Holds a coupler's Id and Name, filled by Json.NET deserialization via JsonProperty.
 */
using Common.Interfaces.Core.Aud;
using Newtonsoft.Json;

namespace Cores.Core.Aud
{
    public class Coupler : ICoupler
    {
        [JsonProperty]
        public string Id { get; private set;}

        [JsonProperty]
        public string Name { get; private set;}
    }
}
