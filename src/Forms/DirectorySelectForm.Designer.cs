using Microsoft.Web.WebView2.WinForms;
using System.ComponentModel;

namespace AllaTor.Forms
{
    partial class DirectorySelectForm
    {
        /// <summary>
        /// 必要なデザイナー変数です。
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// 使用中のリソースをすべてクリーンアップします。
        /// </summary>
        /// <param name="disposing">マネージ リソースが破棄される場合 true、破棄されない場合は false です。</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナーで生成されたコード

        /// <summary>
        /// デザイナー サポートに必要なメソッドです。このメソッドの内容を
        /// コード エディターで変更しないでください。
        /// </summary>
        private void InitializeComponent()
        {
            _webView = new WebView2();
            ((ISupportInitialize)_webView).BeginInit();
            SuspendLayout();
            // 
            // _webView
            // 
            _webView.AllowExternalDrop = true;
            _webView.CreationProperties = null;
            _webView.DefaultBackgroundColor = Color.White;
            _webView.Dock = DockStyle.Fill;
            _webView.Location = new Point(0, 0);
            _webView.Name = "_webView";
            _webView.Size = new Size(800, 450);
            _webView.TabIndex = 0;
            _webView.ZoomFactor = 1D;
            // 
            // DirectorySelectForm
            // 
            AutoScaleDimensions = new SizeF(7F, 15F);
            AutoScaleMode = AutoScaleMode.Font;
            ClientSize = new Size(800, 450);
            ControlBox = false;
            Controls.Add(_webView);
            MaximizeBox = false;
            MinimizeBox = false;
            Name = "DirectorySelectForm";
            StartPosition = FormStartPosition.CenterParent;
            Text = "インストール先を選択してください";
            TransparencyKey = Color.White;
            ((ISupportInitialize)_webView).EndInit();
            ResumeLayout(false);
        }

        #endregion

        private WebView2 _webView;
    }
}
