namespace AllaTor.Forms
{
	/// <summary>
	/// Shown when an API call fails: the response's status, address and body, or, without a
	/// response, the reason text in Alt.
	/// </summary>
	public class ApiFailedForm : System.Windows.Forms.Form
	{
		public string Alt = "";
		public HttpResponseMessage? HttpResponse;

		private TextBox _txtDetail = new TextBox();
		private Button _btnOk = new Button();

		public ApiFailedForm()
		{
			Text = Application.ProductName;
			ClientSize = new Size(560, 320);
			StartPosition = FormStartPosition.CenterParent;
			MinimizeBox = false;
			MaximizeBox = false;

			_txtDetail.Multiline = true;
			_txtDetail.ReadOnly = true;
			_txtDetail.ScrollBars = ScrollBars.Both;
			_txtDetail.Dock = DockStyle.Fill;

			_btnOk.Text = "OK";
			_btnOk.Dock = DockStyle.Bottom;
			_btnOk.DialogResult = DialogResult.OK;

			Controls.Add(_txtDetail);
			Controls.Add(_btnOk);
			AcceptButton = _btnOk;

			Load += ApiFailedForm_Load;
		}

		private void ApiFailedForm_Load(object? sender, EventArgs e)
		{
			// Alt is shown only when there is no response; a response replaces it entirely.
			string detail = Alt;
			if (HttpResponse != null)
			{
				string body;
				try
				{
					// Result blocks the UI thread until the body is read; if reading fails, the
					// exception message is shown in place of the body.
					body = HttpResponse.Content.ReadAsStringAsync().Result;
				}
				catch (Exception ex)
				{
					body = ex.Message;
				}
				detail = $"Status: {(int)HttpResponse.StatusCode} {HttpResponse.ReasonPhrase}\r\n" +
					$"URL: {HttpResponse.RequestMessage?.RequestUri}\r\n\r\n{body}";
			}
			// CRLF is first folded to LF so that existing CRLF pairs don't become CR CR LF. A
			// multiline TextBox breaks lines only on CRLF.
			_txtDetail.Text = "サーバーとの通信に失敗しました。\r\n\r\n" + detail.Replace("\r\n", "\n").Replace("\n", "\r\n");
		}
	}
}
