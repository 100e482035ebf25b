/*
 * Runs the agent control server over real HTTP on a loopback address, with a null view model
 * passed to AgentControlServerService. Each test starts the service on port 0, reads the port or
 * URL back from the service, and sends requests through Send. It checks status codes, JSON bodies
 * and the "native" field of StatusJson. The service is stopped in a finally block, so the
 * listening port is released even when an assertion fails.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using Newtonsoft.Json.Linq;
using WelnoVik;
using Xunit;

namespace ScorpioPlayer2027.Tests;

/// <summary>
/// The agent control server as the program runs it: AgentControlServerService over the spctl engine,
/// without a view model (it cannot be created here), so only verbs that do not reach it answer.
/// </summary>
public class AgentControlServerTests
{
    static readonly HttpClient Http = new();

    /// <summary>
    /// Returns the status code and the body parsed as a JObject. JObject.Parse throws on a body
    /// that is not a JSON object, so every answer checked here, errors included, must be JSON.
    /// </summary>
    static (HttpStatusCode, JObject) Send(HttpMethod m, string url, string? token = null, string? body = null)
    {
        var req = new HttpRequestMessage(m, url);
        // The bearer header is added only when a token is given, so a null token sends the
        // unauthenticated request that the 401 check needs.
        if (token != null) req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        if (body != null) req.Content = new StringContent(body, Encoding.UTF8, "application/json");
        var res = Http.Send(req);
        return (res.StatusCode, JObject.Parse(res.Content.ReadAsStringAsync().Result));
    }

    [Fact]
    public void ALanBindForcesAuthAndAPairedTokenReachesTheHostOverRestAndMcp()
    {
        var agent = new AgentControlServerService(null!);
        // Port 0 lets the OS pick a free port, which BoundPort then reports. LastError is passed
        // as the assertion message, so a failed start shows its reason.
        Assert.True(agent.Start(new AgentControlSettings { BindHost = "127.0.0.2", Port = 0, RequireAuth = 0, EnableMcp = true }), agent.LastError);
        try
        {
            Assert.Equal(1, agent.Running.RequireAuth);
            var native = (JObject)agent.StatusJson()["native"]!;
            Assert.True((bool)native["running"]!);
            string api = $"http://127.0.0.2:{agent.BoundPort}";
            Assert.Equal(HttpStatusCode.Unauthorized, Send(HttpMethod.Get, api + "/api/v1/logs").Item1);

            // The pairing code is posted without a token. The answer carries the token that the
            // later REST and MCP calls use, and ActiveTokens counts it.
            string code = agent.BeginPairing();
            Assert.Matches("^[0-9]{6}$", code);
            var (st, paired) = Send(HttpMethod.Post, api + "/api/v1/pair", body: new JObject { ["code"] = code }.ToString());
            Assert.Equal(HttpStatusCode.OK, st);
            string token = (string)paired["token"]!;
            Assert.Equal(1, agent.ActiveTokens);

            // The marker goes into the process-wide log, so both the REST logs endpoint and the
            // MCP get_logs tool can be checked for it.
            ScorpioPlayer2027AgentLog.Add("agent-test-marker", "test");
            var (ls, logs) = Send(HttpMethod.Get, api + "/api/v1/logs?limit=3", token);
            Assert.Equal(HttpStatusCode.OK, ls);
            Assert.Contains(logs["entries"]!, e => (string)e["msg"]! == "agent-test-marker");

            // A JSON-RPC 2.0 tools/call request. Its result must have isError false and a first
            // text content that contains the marker.
            var call = new JObject { ["jsonrpc"] = "2.0", ["id"] = 7, ["method"] = "tools/call",
                ["params"] = new JObject { ["name"] = "get_logs", ["arguments"] = new JObject { ["limit"] = 50 } } };
            var result = Send(HttpMethod.Post, api + "/mcp", token, call.ToString()).Item2["result"]!;
            Assert.False((bool)result["isError"]!);
            Assert.Contains("agent-test-marker", (string)result["content"]![0]!["text"]!);
        }
        finally { agent.Stop(); }
        Assert.False(agent.IsRunning);
        // After Stop, "native" turns from an object into JSON null.
        Assert.Equal(JTokenType.Null, agent.StatusJson()["native"]!.Type);
    }

    [Fact]
    public void HostFailuresComeBackAsJsonErrorsAndAStartThatCannotBindLeavesNothingRunning()
    {
        var agent = new AgentControlServerService(null!);
        Assert.True(agent.Start(new AgentControlSettings { Port = 0, ReadOnly = true }), agent.LastError);
        try
        {
            string api = (string)agent.StatusJson()["rest_url"]!;
            // With no view model, /state fails and answers 500 with ok false and an error text
            // that starts with "get_state_json: ".
            var (st, state) = Send(HttpMethod.Get, api + "/state");
            Assert.Equal(HttpStatusCode.InternalServerError, st);
            Assert.False((bool)state["ok"]!);
            Assert.StartsWith("get_state_json: ", (string)state["error"]!);
            Assert.Equal(HttpStatusCode.InternalServerError, Send(HttpMethod.Get, api + "/capture/frame.png").Item1);
            // ReadOnly is set for this service, and the control verb play is answered with 403.
            Assert.Equal(HttpStatusCode.Forbidden, Send(HttpMethod.Post, api + "/play", body: "{}").Item1);

            // A second service on the port already taken must fail to start with a "start -3: "
            // error, and afterwards it reports nothing running.
            var second = new AgentControlServerService(null!);
            Assert.False(second.Start(new AgentControlSettings { Port = agent.BoundPort }));
            Assert.StartsWith("start -3: ", second.LastError);
            Assert.False(second.IsRunning);
            Assert.Equal(JTokenType.Null, second.StatusJson()["native"]!.Type);
        }
        finally { agent.Stop(); }
    }
}
