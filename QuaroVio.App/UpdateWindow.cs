/*
 * Builds a dialog in code that shows the installed and new versions and any release notes. On
 * "Atualizar agora" it downloads the update with progress and cancellation, starts the installer
 * and closes with a true DialogResult. The constructor lays out the controls and wires a Closing
 * handler. That handler shares _instalando, _cts and Atualizando with AtualizarAsync, so a close
 * during the download becomes a cancellation. For a mandatory update, "Depois" is hidden, and
 * closing before Atualizando is set asks for confirmation and then ends the whole process.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using QuaroVio.Core.Updating;

namespace QuaroVio.App;

/// <summary>
/// Janela de atualização do QuaroVio.
///
/// Avisa a operadora e mostra o progresso do download antes de abrir o
/// instalador. Opcional ("Depois") por padrão; obrigatória quando a
/// atualização assim exige.
/// </summary>
public sealed class UpdateWindow : Window
{
    readonly UpdateInfo _info;
    readonly ProgressBar _bar;
    readonly TextBlock _estado;
    readonly Button _agora;
    readonly Button _depois;
    /// <summary>
    /// True only while AtualizarAsync is downloading or starting the installer; the Closing handler
    /// reads it to turn a close into a cancellation.
    /// </summary>
    bool _instalando;
    /// <summary>
    /// Created per attempt in AtualizarAsync, so it stays null until the first click, which is why
    /// the Closing handler uses a null-conditional call.
    /// </summary>
    CancellationTokenSource? _cts;

    /// <summary>Verdadeiro quando a operadora aceitou atualizar (o app deve fechar).</summary>
    public bool Atualizando { get; private set; }

    public UpdateWindow(UpdateInfo info, Version instalada)
    {
        _info = info;

        Title = "Atualização do QuaroVio";
        Width = 520;
        // The width stays fixed at 520 while the height follows the content, which varies with the
        // notes and the mandatory warning.
        SizeToContent = SizeToContent.Height;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        Background = Paint.Page;

        var raiz = new StackPanel
        {
            Margin = new Thickness(22, 20, 22, 18),
        };

        raiz.Children.Add(new TextBlock
        {
            Text       = info.Obrigatoria ? "Atualização obrigatória" : "Há uma versão nova disponível",
            FontSize   = 17,
            FontWeight = FontWeights.SemiBold,
            Foreground = info.Obrigatoria ? Paint.Amber : Paint.Ink,
        });

        // Version.ToString(3) prints only major.minor.build, for example 2.4.1, and throws if a
        // version has no build component.
        raiz.Children.Add(new TextBlock
        {
            Text       = "Instalada: " + instalada.ToString(3) + "          Nova: " + info.Versao.ToString(3),
            FontSize   = 12.5,
            Foreground = Paint.Muted,
            Margin     = new Thickness(0, 6, 0, 0),
        });

        // The notes box is added only when the notes contain non-whitespace text.
        if (!string.IsNullOrWhiteSpace(info.Notas))
        {
            raiz.Children.Add(new Border
            {
                Background      = Brushes.White,
                BorderBrush     = Paint.Line,
                BorderThickness = new Thickness(1),
                CornerRadius    = new CornerRadius(6),
                Padding         = new Thickness(13, 10, 13, 11),
                Margin          = new Thickness(0, 14, 0, 0),
                Child = new TextBlock
                {
                    Text         = info.Notas,
                    FontSize     = 12.5,
                    Foreground   = Paint.Ink,
                    TextWrapping = TextWrapping.Wrap,
                },
            });
        }

        if (info.Obrigatoria)
        {
            raiz.Children.Add(new TextBlock
            {
                Text         = "Esta versão precisa ser instalada para continuar usando o programa.",
                FontSize     = 12.5,
                Foreground   = Paint.Amber,
                TextWrapping = TextWrapping.Wrap,
                Margin       = new Thickness(0, 12, 0, 0),
            });
        }

        // The progress bar and status text stay collapsed until a download starts.
        _bar = new ProgressBar
        {
            Height     = 6,
            Minimum    = 0,
            Maximum    = 100,
            Visibility = Visibility.Collapsed,
            Margin     = new Thickness(0, 16, 0, 0),
        };
        raiz.Children.Add(_bar);

        _estado = new TextBlock
        {
            FontSize   = 12,
            Foreground = Paint.Muted,
            Margin     = new Thickness(0, 7, 0, 0),
            Visibility = Visibility.Collapsed,
        };
        raiz.Children.Add(_estado);

        var linhaBotoes = new StackPanel
        {
            Orientation         = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin              = new Thickness(0, 18, 0, 0),
        };

        // For a mandatory update this button is hidden and is not the cancel button, so Esc does
        // not close the dialog through it.
        _depois = new Button
        {
            Content    = "Depois",
            Padding    = new Thickness(18, 7, 18, 7),
            Margin     = new Thickness(0, 0, 8, 0),
            IsCancel   = !info.Obrigatoria,
            Visibility = info.Obrigatoria ? Visibility.Collapsed : Visibility.Visible,
        };
        // Setting DialogResult closes the modal window, which runs the Closing handler below.
        _depois.Click += (_, _) => { DialogResult = false; };

        _agora = new Button
        {
            Content   = "Atualizar agora",
            Padding   = new Thickness(22, 7, 22, 7),
            IsDefault = true,
        };
        // Exceptions from the download are caught inside AtualizarAsync, so none escape this async
        // handler.
        _agora.Click += async (_, _) => await AtualizarAsync();

        linhaBotoes.Children.Add(_depois);
        linhaBotoes.Children.Add(_agora);
        raiz.Children.Add(linhaBotoes);

        Content = raiz;

        Closing += (_, e) =>
        {
            if (_instalando)
            {
                // The OperationCanceledException path in AtualizarAsync later calls Close again,
                // once _instalando is false.
                _cts?.Cancel();
                e.Cancel = true;
                _estado.Text = "Cancelando...";
                return;
            }

            // Atualizando is set just before a successful close, so that close skips this prompt.
            if (info.Obrigatoria && !Atualizando)
            {
                if (Aviso.Show(
                        "Sem esta atualização o programa não pode ser usado.\n\nFechar o QuaroVio?",
                        "Atualização obrigatória",
                        MessageBoxButton.YesNo, MessageBoxImage.Warning)
                    != MessageBoxResult.Yes)
                {
                    e.Cancel = true;
                    return;
                }

                // Environment.Exit ends the entire process, not just this dialog.
                Environment.Exit(0);
            }
        };
    }

    async Task AtualizarAsync()
    {
        // The flag is raised first so that any close from here on is intercepted as a
        // cancellation.
        _instalando = true;
        _agora.IsEnabled  = false;
        _depois.IsEnabled = false;
        _bar.Visibility    = Visibility.Visible;
        _estado.Visibility = Visibility.Visible;
        _estado.Text       = "Baixando...";

        _cts = new CancellationTokenSource();

        try
        {
            // Progress<double> is created on the UI thread, so its callback runs there. A report
            // of 42.6 moves the bar and shows "Baixando... 43%".
            var progresso = new Progress<double>(p =>
            {
                _bar.IsIndeterminate = false;
                _bar.Value  = p;
                _estado.Text = $"Baixando... {p:0}%";
            });

            // The bar stays indeterminate until the first progress report switches it to a
            // determinate value.
            _bar.IsIndeterminate = true;

            var arquivo = await UpdateChecker.DownloadAsync(_info, progresso, _cts.Token);

            _estado.Text = "Abrindo o instalador...";
            UpdateChecker.RunInstaller(arquivo);

            // Both flags must be set before DialogResult, because setting it triggers Closing,
            // which checks them.
            Atualizando      = true;
            _instalando      = false;
            DialogResult     = true;
        }
        catch (OperationCanceledException)
        {
            _instalando = false;
            // The dialog returns to its initial state first, so a mandatory update whose exit
            // prompt is refused can be tried again.
            _bar.Visibility    = Visibility.Collapsed;
            _estado.Visibility = Visibility.Collapsed;
            _agora.IsEnabled   = true;
            _depois.IsEnabled  = true;
            // Close reruns Closing with _instalando false, so an optional update closes while a
            // mandatory one asks before exiting.
            Close();
        }
        catch (Exception ex)
        {
            // Any other failure keeps the dialog open with its buttons re-enabled, so the user can
            // retry or choose "Depois".
            _instalando        = false;
            _bar.Visibility    = Visibility.Collapsed;
            _estado.Visibility = Visibility.Collapsed;
            _agora.IsEnabled   = true;
            _depois.IsEnabled  = true;

            Aviso.Show(
                "Não consegui atualizar agora:\n\n" + ex.Message +
                "\n\nTente de novo mais tarde ou peça o instalador novo.",
                Title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
