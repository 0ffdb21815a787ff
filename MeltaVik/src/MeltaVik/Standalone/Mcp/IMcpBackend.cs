/*
 * Declares an assistant backend: a version, instruction text, a JSON tool list and per-session
 * tool calls.
 */
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace MeltaVik.Standalone.Mcp
{
    public interface IMcpBackend
    {
        string ServerVersion { get; }
        Task<string> Instructions();
        Task<JArray> Tools();
        Task<JObject> CallTool(string name, JObject arguments, string session);
    }
}
