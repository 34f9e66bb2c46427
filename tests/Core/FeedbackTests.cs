using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml;
using ComponentOwl.Core.Services;
using ComponentOwl.Core.Services.Activation;
using ComponentOwl.Core.Services.Feedback;
using Xunit;

public class FeedbackTests
{
	/// <summary>
	/// Binding to port 0 lets the operating system pick a free port; the listener is stopped at
	/// once so the HttpListener can take that port.
	/// </summary>
	private static int FreePort()
	{
		TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
		listener.Start();
		int port = ((IPEndPoint)listener.LocalEndpoint).Port;
		listener.Stop();
		return port;
	}

	/// <summary>
	/// Serves one request on loopback with the answer given, and returns what was posted.
	/// </summary>
	private static Task<XmlDocument> ServeOnce(HttpListener listener, string answer)
	{
		// GetContext blocks until one request arrives, so the task is started before the call it
		// serves; reading its Result waits for that request.
		return Task.Run(() =>
		{
			HttpListenerContext context = listener.GetContext();
			XmlDocument request = new XmlDocument();
			using (StreamReader reader = new StreamReader(context.Request.InputStream))
				request.LoadXml(reader.ReadToEnd());
			byte[] body = System.Text.Encoding.UTF8.GetBytes(answer);
			context.Response.ContentType = "text/xml";
			context.Response.OutputStream.Write(body, 0, body.Length);
			// Closing the response completes it and sends the body to the waiting service.
			context.Response.Close();
			return request;
		});
	}

	[Fact]
	public void SendFeedbackPostsTheFieldsAndReportsAServerError()
	{
		int port = FreePort();
		Server server = new Server("test", "127.0.0.1:" + port, "", "", "/services/");
		using (HttpListener listener = new HttpListener())
		{
			listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/services/", port));
			listener.Start();

			Task<XmlDocument> served = ServeOnce(listener, "<response><errorcode>0</errorcode></response>");
			Assert.True(FeedbackService.SendFeedback(server, "", "panosphere", "Panosphere", "Free", new Version(1, 2, 3, 4),
				"user@example.com", "Nice program.", new InvalidOperationException("boom"), false));
			XmlNode request = served.Result.SelectSingleNode("request");
			Assert.Equal("user@example.com", request.SelectSingleNode("email").InnerText);
			Assert.Equal("Nice program.", request.SelectSingleNode("message").InnerText);
			Assert.Equal("panosphere", request.SelectSingleNode("product").InnerText);
			Assert.Equal("1.2.3.4", request.SelectSingleNode("version").InnerText);
			Assert.Contains("boom", request.SelectSingleNode("bug_report").InnerText);

			served = ServeOnce(listener, "<response><errorcode>1</errorcode><errormessage>database down</errormessage></response>");
			// A nonzero errorcode surfaces as a ScriptException carrying the server's
			// errormessage.
			ScriptException error = Assert.Throws<ScriptException>(() => FeedbackService.SendFeedback(server, "", "panosphere",
				"Panosphere", "Free", new Version(1, 0, 0, 0), "", "Hello", null, false));
			Assert.Contains("database down", error.Message);
			// Waiting lets the serving task finish before the listener is disposed.
			served.Wait();
		}

		// With the listener gone nothing answers, and SendFeedback returns false instead of
		// throwing.
		Assert.False(FeedbackService.SendFeedback(server, "", "panosphere", "Panosphere", "Free", new Version(1, 0, 0, 0),
			"", "Hello", null, false));
	}

	[Fact]
	public void ActivationRefusesEveryLicenceAndEveryAnswerOfTheServer()
	{
		// Dashes are stripped and letters upper-cased; a serial of only eight characters
		// normalizes to null.
		Assert.Equal("ABCD1234EFGH5678", ProductLicense.NormalizeSerialNumber("abcd-1234-efgh-5678"));
		Assert.Null(ProductLicense.NormalizeSerialNumber("abcd-1234"));
		Assert.Throws<ActivationException>(() => ActivationService.ValidateLicense(new ProductLicense("ABCD1234EFGH5678")));

		int port = FreePort();
		Server server = new Server("test", "127.0.0.1:" + port, "", "", "/services/");
		ActivationResult result;
		// Before the listener starts, the connection fails and ActivateProduct returns false.
		Assert.False(ActivationService.ActivateProduct(server, "ABCD1234EFGH5678", "panosphere", 1, ActivationService.GetRegistrationKey(), "", "", out result));
		using (HttpListener listener = new HttpListener())
		{
			listener.Prefixes.Add(string.Format("http://127.0.0.1:{0}/services/", port));
			listener.Start();
			Task<XmlDocument> served = ServeOnce(listener, "<response><errorcode>0</errorcode></response>");
			// A served errorcode 0 makes ActivateProduct return true, and the serial is posted in
			// request/serial_number.
			Assert.True(ActivationService.ActivateProduct(server, "ABCD1234EFGH5678", "panosphere", 1, ActivationService.GetRegistrationKey(), "", "", out result));
			Assert.Equal("ABCD1234EFGH5678", served.Result.SelectSingleNode("request/serial_number").InnerText);
		}
		// Even so, the result is not Success and no License is set.
		Assert.NotEqual(ActivationResult.Success, result);
		Assert.Null(ActivationService.License);
	}
}
