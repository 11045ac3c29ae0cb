namespace NorlaTec
{
    /// <summary>
    /// A fixed-size WPF window listing, as plain text, what the policy decision carries: versions,
    /// status, trial end and the contact and WeChat fields. Empty fields show as empty lines.
    /// </summary>
    internal sealed class AboutWindow : System.Windows.Window
    {
        public AboutWindow(UpdateDecision decision)
        {
            Title = "关于";
            Width = 420;
            SizeToContent = System.Windows.SizeToContent.Height;
            ResizeMode = System.Windows.ResizeMode.NoResize;
            WindowStartupLocation = System.Windows.WindowStartupLocation.CenterScreen;
            ShowInTaskbar = false;
            var panel = new System.Windows.Controls.StackPanel { Margin = new System.Windows.Thickness(18) };
            AddLine(panel, "当前版本：", decision.CurrentVersion);
            AddLine(panel, "最新版本：", decision.LatestVersion);
            AddLine(panel, "状态：", decision.StatusText);
            AddLine(panel, "试用截止：", decision.TrialUntilUtc);
            AddLine(panel, "联系方式：", decision.ContactUrl);
            AddLine(panel, "微信：", decision.AuthorWechat);
            AddLine(panel, "微信链接：", decision.AuthorWechatUrl);
            Content = panel;
        }

        private static void AddLine(System.Windows.Controls.Panel panel, string label, string value)
        {
            panel.Children.Add(new System.Windows.Controls.TextBlock
            {
                Text = label + (value ?? string.Empty),
                TextWrapping = System.Windows.TextWrapping.Wrap,
                Margin = new System.Windows.Thickness(0, 0, 0, 6)
            });
        }
    }
}
