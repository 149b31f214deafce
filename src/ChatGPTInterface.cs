/*
 * Sends one prompt to a chat-completions endpoint and returns the first choice's text.
 * OPENAI_API_URL overrides the URL (the tests use a local server), and a bearer key is sent only
 * when OPENAI_API_KEY is set.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

public class ChatGPTInterface
{
  /// <summary>
  /// One client shared by all calls, so connections are reused across requests.
  /// </summary>
  static HttpClient client = new HttpClient();

  // one user message to the chat-completions api; returns the reply's text
  public static async Task<string> GetCompletion(string prompt) {
    string url = Environment.GetEnvironmentVariable("OPENAI_API_URL") ?? "https://api.openai.com/v1/chat/completions";
    string key = Environment.GetEnvironmentVariable("OPENAI_API_KEY");
    HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, url);
    if (!string.IsNullOrEmpty(key)) { request.Headers.Add("Authorization", "Bearer " + key); }
    string body = JsonConvert.SerializeObject(new { model = "gpt-3.5-turbo", messages = new[] { new { role = "user", content = prompt } } });
    request.Content = new StringContent(body, Encoding.UTF8, "application/json");
    HttpResponseMessage response = await client.SendAsync(request);
    // A non-success status throws HttpRequestException, which reaches the caller at its await.
    response.EnsureSuccessStatusCode();
    JObject reply = JObject.Parse(await response.Content.ReadAsStringAsync());
    return (string)reply["choices"][0]["message"]["content"];
  }
}
