/*
 * Exception that pairs a read-only numeric error code with its message.
 */
using System;

// JSON-RPC / MCP 錯誤型別
namespace MeltaVik.Standalone.Mcp {
    public sealed class McpError : Exception {
        public readonly int Code;
        public McpError(int code, string message) : base(message) { Code = code; }
    }
}
