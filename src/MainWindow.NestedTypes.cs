/*
 * Shared helpers and small data types for the MainWindow partial class: a Korean-culture,
 * case-insensitive string comparer, a factory for styled dialog buttons, result classes for an
 * index search, and immutable records for remote copy plans and drive snapshots. The search
 * classes use lowercase snake_case property names, so System.Text.Json's default exact-name
 * matching binds keys spelled the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Microsoft.Win32;
using System.Windows.Threading;
using System.Net.Http;
using System.Text.Json.Nodes;
using FluentFTP;

namespace ZenveTro
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// With ko-KR collation and ignoreCase true, names sort by Korean rules and differ only in
        /// case compare equal, e.g. "Docs" and "docs".
        /// </summary>
        private static readonly StringComparer FolderTreeNameComparer = StringComparer.Create(
            System.Globalization.CultureInfo.GetCultureInfo("ko-KR"),
            ignoreCase: true);

        internal static Button CreateDialogButton(string text, bool primary)
        {
            // Width NaN lets the button size to its text, while MinWidth 140 sets the floor;
            // primary buttons get a blue fill with white text, others a light gray fill with dark
            // text, each parsed anew per call.
            return new Button
            {
                Content = text,
                Width = double.NaN,
                MinWidth = 140,
                Height = 40,
                Cursor = Cursors.Hand,
                FontSize = 13,
                FontWeight = FontWeights.Bold,
                Background = primary ? (Brush)new BrushConverter().ConvertFrom("#2563EB")! : (Brush)new BrushConverter().ConvertFrom("#E2E8F0")!,
                Foreground = primary ? Brushes.White : (Brush)new BrushConverter().ConvertFrom("#334155")!,
                BorderBrush = Brushes.Transparent,
                BorderThickness = new Thickness(0),
                Padding = new Thickness(20, 0, 20, 0)
            };
        }

        private sealed class IndexSearchResponse
        {
            public bool ok { get; set; }
            public string? error { get; set; }
            public List<IndexSearchResult>? results { get; set; }
            public bool limited { get; set; }
            public bool two_char_indexing { get; set; }
            public int elapsed_ms { get; set; }
        }

        private sealed class IndexSearchResult
        {
            public string name { get; set; } = string.Empty;
            public string path { get; set; } = string.Empty;
            public string scope { get; set; } = string.Empty;
            public bool is_dir { get; set; }
        }

        private sealed record RemoteCopyStep(string Source, string RelativePath, bool IsDirectory);
        /// <summary>
        /// A plan pairs one source and destination with a list of steps, each flagged as file or
        /// directory.
        /// </summary>
        private sealed record RemoteCopyPlan(string Source, string Destination, string DisplayName, bool IsDirectory, List<RemoteCopyStep> Steps);
        private sealed record DriveSnapshot(string Name, string Path, string Label, ImageSource? Icon);
    }
}
