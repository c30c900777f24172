/*
 * Runs a modal dialog that collects script options, streams an AI-generated script into a result
 * view and hands it back to the caller. The view model holds the inputs and switches between
 * editor and result states, and this window resizes itself for each state. GeneratedScript and
 * GeneratedResult are cleared at the start of each generation and filled only after a non-blank
 * result. IsGenerating is set for the whole request and makes every button handler refuse to act
 * and show a wait message. Accepting sets DialogResult to true, after which the caller reads
 * GeneratedResult.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using CyteVel.Models;
using CyteVel.Services;
using CyteVel.ViewModels;

namespace CyteVel.Views
{
    /// <summary>
    /// AI 剧本创作弹出窗
    /// </summary>
    public partial class AiScriptCreationWindow : Window
    {
        /// <summary>
        /// Window heights for the editor and result states; each state change sets the matching
        /// height.
        /// </summary>
        private const double EditorHeight = 700;
        private const double ResultHeight = 760;
        private const string WaitForGenerationMessage = "请先等待生成完成";
        private readonly AiScriptCreationDialogViewModel viewModel;

        /// <summary>
        /// 获取最终生成的剧本内容
        /// </summary>
        public string GeneratedScript { get; private set; } = string.Empty;

        /// <summary>
        /// 获取最终生成的剧本与创建选项
        /// </summary>
        public AiScriptGenerationResult GeneratedResult { get; private set; }

        /// <summary>
        /// 初始化 AI 剧本创作窗口
        /// </summary>
        /// <param name="initialOptions">可选初始创作选项</param>
        public AiScriptCreationWindow(AiScriptCreationOptions initialOptions = null)
        {
            InitializeComponent();
            viewModel = new AiScriptCreationDialogViewModel();
            viewModel.NotificationRequested += ViewModel_OnNotificationRequested;
            DataContext = viewModel;
            // Editor state and height are set first; initialOptions, when given, only prefill the
            // inputs.
            viewModel.ShowEditor();
            Height = EditorHeight;
            if (initialOptions != null)
            {
                viewModel.ApplyOptions(initialOptions);
            }
        }

        /// <summary>
        /// 关闭弹窗
        /// </summary>
        /// <param name="sender">事件发送方</param>
        /// <param name="e">路由事件参数</param>
        private void CloseButton_OnClick(object sender, RoutedEventArgs e)
        {
            Close();
        }

        /// <summary>
        /// 显示 ViewModel 请求的统一弹窗消息
        /// </summary>
        /// <param name="message">弹窗消息</param>
        private void ViewModel_OnNotificationRequested(string message)
        {
            ShowToast(message);
        }

        /// <summary>
        /// 生成中禁止返回编辑态，避免外呼结果覆盖用户已修改的输入。
        /// </summary>
        /// <param name="sender">事件发送方</param>
        /// <param name="e">路由事件参数</param>
        private void BackButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (viewModel.IsGenerating)
            {
                ShowWaitForGenerationMessage();
                return;
            }

            viewModel.ShowEditor();
            Height = EditorHeight;
        }

        /// <summary>
        /// 处理左下动作：编辑态关闭弹窗，结果态返回编辑态。
        /// </summary>
        /// <param name="sender">事件发送方</param>
        /// <param name="e">路由事件参数</param>
        private void LeftActionButton_OnClick(object sender, RoutedEventArgs e)
        {
            // In the result state this defers to BackButton_OnClick, which does its own
            // IsGenerating check; only in the editor state does it cancel the dialog.
            if (viewModel.IsShowingResult)
            {
                BackButton_OnClick(sender, e);
                return;
            }

            if (viewModel.IsGenerating)
            {
                ShowWaitForGenerationMessage();
                return;
            }

            // Setting DialogResult closes the window and works only when it was opened with
            // ShowDialog.
            DialogResult = false;
        }

        /// <summary>
        /// 处理右下动作：编辑态开始生成，结果态回填剧本。
        /// </summary>
        /// <param name="sender">事件发送方</param>
        /// <param name="e">路由事件参数</param>
        private async void RightActionButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (viewModel.IsGenerating)
            {
                ShowWaitForGenerationMessage();
                return;
            }

            if (viewModel.IsShowingResult)
            {
                // Prefers the text kept from the last successful generation and falls back to the
                // view model's result text; if both are blank, or the last generation failed and
                // left no GeneratedResult, the dialog stays open.
                string resultScript = string.IsNullOrWhiteSpace(GeneratedScript)
                    ? viewModel.ResultScript
                    : GeneratedScript;
                if (GeneratedResult == null || string.IsNullOrWhiteSpace(resultScript))
                {
                    ShowToast("剧本生成未完成或已失败，请重新生成后再使用。");
                    return;
                }

                GeneratedScript = resultScript;
                // The check above already needs a GeneratedResult from a successful generation;
                // one would be built here from the options now in the editor.
                if (GeneratedResult == null)
                {
                    GeneratedResult = new AiScriptGenerationResult
                    {
                        Options = viewModel.BuildOptions(),
                        ScriptContent = resultScript,
                        CreatedAt = DateTime.Now
                    };
                }

                DialogResult = true;
                return;
            }

            await StartGenerateAsync();
        }

        /// <summary>
        /// 结果态重新生成剧本
        /// </summary>
        /// <param name="sender">事件发送方</param>
        /// <param name="e">路由事件参数</param>
        private async void RegenerateButton_OnClick(object sender, RoutedEventArgs e)
        {
            if (viewModel.IsGenerating)
            {
                ShowWaitForGenerationMessage();
                return;
            }

            await StartGenerateAsync();
        }

        /// <summary>
        /// 调用 AI 服务生成剧本
        /// </summary>
        private async Task StartGenerateAsync()
        {
            // Guards against re-entry from any caller; the click handlers check the same flag
            // first so they can show the wait message.
            if (viewModel.IsGenerating)
            {
                return;
            }

            if (AuthSessionService.Current?.IsLoggedIn != true)
            {
                // This await sits outside the try below, so a failure here leaves through the
                // async void click handler to the dispatcher handler in App; without a signed-in
                // session afterwards nothing is generated.
                await AuthSessionService.EnsureLoggedInAsync();
                if (AuthSessionService.Current?.IsLoggedIn != true)
                {
                    return;
                }
            }

            string validationMessage = ValidateInput();
            if (!string.IsNullOrWhiteSpace(validationMessage))
            {
                ShowToast(validationMessage);
                return;
            }

            // Options are captured once before the request, so GeneratedResult records what was
            // actually sent.
            AiScriptCreationOptions options = viewModel.BuildOptions();

            try
            {
                viewModel.IsGenerating = true;
                // Cleared up front so a failed or blank run never leaves the previous script ready
                // to accept.
                GeneratedScript = string.Empty;
                GeneratedResult = null;
                System.Text.StringBuilder streamedResult = new System.Text.StringBuilder();
                bool hasShownResult = false;
                AppLogger.Info($"CreatePage.GenerateScript request. theme={options.ScriptTheme}, plot={options.MainPlot}, style={options.Style}, wordCount={options.WordCount}");
                string result = await AiScriptGenerationService.GenerateScriptAsync(options, chunk =>
                {
                    // Empty chunks are skipped. Dispatcher.Invoke runs the UI work synchronously,
                    // so hasShownResult is set before the callback returns, and the switch to the
                    // result state happens once, on the first non-empty chunk.
                    if (!string.IsNullOrEmpty(chunk))
                    {
                        streamedResult.Append(chunk);
                        Dispatcher.Invoke(() =>
                        {
                            if (!hasShownResult)
                            {
                                viewModel.ShowResultLoading();
                                Height = ResultHeight;
                                hasShownResult = true;
                            }

                            viewModel.AppendResultChunk(chunk);
                            ResultTextBox.ScrollToEnd();
                        });
                    }
                });
                GeneratedScript = result;
                // Example: the service returns an empty string after streaming "A" and "B", so
                // GeneratedScript becomes "AB".
                if (string.IsNullOrWhiteSpace(GeneratedScript) && streamedResult.Length > 0)
                {
                    GeneratedScript = streamedResult.ToString();
                }

                // GeneratedResult stays null here, and the dialog stays open for another attempt.
                if (string.IsNullOrWhiteSpace(GeneratedScript))
                {
                    ShowToast("生成失败，请稍后重试。");
                    return;
                }

                GeneratedResult = new AiScriptGenerationResult
                {
                    Options = options,
                    ScriptContent = GeneratedScript,
                    CreatedAt = DateTime.Now
                };
                AppLogger.Info($"CreatePage.GenerateScript success. resultLength={GeneratedScript.Length}");
                // When nothing was streamed, the full result is shown in one step with the same
                // state and height change.
                if (!hasShownResult)
                {
                    viewModel.ShowResultLoading();
                    Height = ResultHeight;
                    viewModel.AppendResultChunk(GeneratedScript);
                    ResultTextBox.ScrollToEnd();
                }
            }
            catch (ApiBusinessException exception) when (exception.Code == "200303")
            {
                // Service code 200303 opens the membership purchase dialog modally instead of a
                // toast; the filter leaves every other code to the general catch.
                AppLogger.Error("AiScriptCreationWindow generate rights error.", exception);
                OpenMembershipWindow();
            }
            catch (Exception exception)
            {
                AppLogger.Error("AiScriptCreationWindow generate failed.", exception);
                // Error-code fragments are stripped from the message before it is shown.
                ShowToast(GetFriendlyErrorMessage(exception.Message));
            }
            finally
            {
                // Reset in finally so every exit, including the early return and both catches,
                // unlocks the buttons.
                viewModel.IsGenerating = false;
            }
        }

        /// <summary>
        /// 校验创作输入
        /// </summary>
        /// <returns>校验错误信息</returns>
        private string ValidateInput()
        {
            // Checks run in this order and the first failure is returned; an empty string means
            // valid, and custom style text is required only when the custom style is selected.
            if (string.IsNullOrWhiteSpace(viewModel.ScriptTheme))
            {
                return "请输入剧本主题。";
            }

            if (string.IsNullOrWhiteSpace(viewModel.MainPlot))
            {
                return "请输入主要剧情。";
            }

            if (viewModel.IsCustomStyleSelected && string.IsNullOrWhiteSpace(viewModel.CustomStyleText))
            {
                return "请输入自定义风格。";
            }

            return string.Empty;
        }

        /// <summary>
        /// 提示用户等待当前生成任务完成
        /// </summary>
        private void ShowWaitForGenerationMessage()
        {
            ShowToast(WaitForGenerationMessage);
        }

        /// <summary>
        /// 打开开通会员页面
        /// </summary>
        private void OpenMembershipWindow()
        {
            // Falls back to the application main window when this dialog has no owner.
            Window owner = Owner ?? Application.Current.MainWindow;
            MembershipPurchaseWindow membershipWindow = new MembershipPurchaseWindow(isMemberUser: false, startOnFuelTab: false)
            {
                Owner = owner
            };
            membershipWindow.ShowDialog();
        }

        /// <summary>
        /// 显示当前窗口内的自动关闭提示
        /// </summary>
        /// <param name="message">提示内容</param>
        private void ShowToast(string message)
        {
            // While this dialog is visible the toast attaches to it; otherwise it goes to the
            // owner or the main window.
            Window owner = IsVisible ? this : Owner ?? Application.Current.MainWindow;
            ToastWindow toast = new ToastWindow(message, owner, showCloseButton: true);
            toast.Show();
        }

        /// <summary>
        /// 将服务端业务错误转换为用户可见提示，并隐藏单独返回的错误码。
        /// </summary>
        /// <param name="message">原始错误消息</param>
        /// <returns>用户可见错误消息</returns>
        private static string GetFriendlyErrorMessage(string message)
        {
            if (string.IsNullOrWhiteSpace(message))
            {
                return "生成失败，请稍后重试。";
            }

            string value = message.Trim();
            // Example: "错误码: 500 服务繁忙" loses its leading code here and becomes "服务繁忙"; for "服务繁忙
            // (code: 40001)" the next pass removes "code: 40001" from anywhere in the text, and
            // the trim strips the leftover " ()".
            value = Regex.Replace(value, @"^\s*(错误码|错误代码|code|errcode)\s*[:：-]?\s*[-\w]+\s*", string.Empty, RegexOptions.IgnoreCase);
            value = Regex.Replace(value, @"\s*(错误码|错误代码|code|errcode)\s*[:：-]?\s*[-\w]+\s*", string.Empty, RegexOptions.IgnoreCase);
            value = value.Trim(' ', '\r', '\n', '\t', ':', '：', '-', '(', ')', '（', '）');
            // If stripping leaves nothing, as for "code: 500", the generic failure text is
            // returned.
            return string.IsNullOrWhiteSpace(value) ? "生成失败，请稍后重试。" : value;
        }
    }
}
