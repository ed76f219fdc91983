/*
 * Requests one image from a hosted text-to-image service and returns the URL of the result, or
 * null on any failure. The method first submits an asynchronous generation task, reads the task id
 * from the reply, then polls the task endpoint once a second until the task succeeds, fails or
 * sixty attempts pass. Errors are written to the console and never thrown to the caller, so null
 * is the only failure signal.
 */
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AssistantDLL7;

public static class QwenImageGenerator
{
    /// <summary>
    /// One static HttpClient is shared by every call, so connections are reused and concurrent
    /// calls use the same instance.
    /// </summary>
    private static readonly HttpClient client = new HttpClient();

    public static async Task<string> GenerateImageAsync(string prompt, string apiKey)
    {
        string url = "https://dashscope.aliyuncs.com/api/v1/services/aigc/text-to-image/image-synthesis";

        // An anonymous object gives the nested input and parameters layout the service expects,
        // with a fixed model and a 1024 by 1024 size.
        var requestBody = new
        {
            model = "wanx-v1",
            input = new
            {
                prompt = prompt
            },
            parameters = new
            {
                style = "<auto>",
                size = "1024*1024"
            }
        };

        string json = JsonSerializer.Serialize(requestBody);
        var request = new HttpRequestMessage(HttpMethod.Post, url)
        {
            Content = new StringContent(json, Encoding.UTF8, "application/json")
        };
        request.Headers.Add("Authorization", "Bearer " + apiKey);
        // With this header the service queues the job and answers at once with a task id instead
        // of the finished image, which is why the polling below is needed.
        request.Headers.Add("X-DashScope-Async", "enable");  // Required for async generation

        try
        {
            var response = await client.SendAsync(request);
            string responseContent = await response.Content.ReadAsStringAsync();

            if (!response.IsSuccessStatusCode)
            {
                Console.WriteLine($"Error: {response.StatusCode} - {responseContent}");
                // A rejected submission returns before any parsing, so the body is only logged.
                return null;
            }

            // If success, retrieve task ID and check status
            using var doc = JsonDocument.Parse(responseContent);
            var root = doc.RootElement;
            // GetProperty throws when output or task_id is missing, and the catch below turns that
            // into a null result.
            var taskId = root.GetProperty("output").GetProperty("task_id").GetString();

            string taskUrl = $"https://dashscope.aliyuncs.com/api/v1/tasks/{taskId}";

            // Poll until complete
            for (int i = 0; i < 60; i++)
            {
                // The one-second delay before each poll means at most about sixty seconds are
                // spent waiting.
                await Task.Delay(1000);
                // The task endpoint asks for the same key as the submission.
                using var taskRequest = new HttpRequestMessage(HttpMethod.Get, taskUrl);
                taskRequest.Headers.Add("Authorization", "Bearer " + apiKey);
                var taskResponse = await client.SendAsync(taskRequest);
                var taskContent = await taskResponse.Content.ReadAsStringAsync();
                // Each poll parses a fresh document, and using disposes it at the end of that loop
                // pass.
                using var taskDoc = JsonDocument.Parse(taskContent);
                var taskRoot = taskDoc.RootElement;

                // Any status other than SUCCEEDED or FAILED, such as one still pending, falls
                // through and the loop polls again.
                var status = taskRoot.GetProperty("output").GetProperty("task_status").GetString();
                if (status == "SUCCEEDED")
                {
                    // Only the first entry of results is read, since one image is requested.
                    var imageUrl = taskRoot.GetProperty("output").GetProperty("results")[0].GetProperty("url").GetString();
                    return imageUrl;
                }
                else if (status == "FAILED")
                {
                    Console.WriteLine("Image generation failed.");
                    return null;
                }
            }
            // Reached after all sixty polls end without a final status; control then falls to the
            // final return null.
            Console.WriteLine("Timeout waiting for image generation.");
        }
        catch (Exception ex)
        {
            // Parsing failures, missing properties and network errors during submission or polling all end here
            // and produce null.
            Console.WriteLine("Exception: " + ex.Message);
        }

        return null;
    }
}
