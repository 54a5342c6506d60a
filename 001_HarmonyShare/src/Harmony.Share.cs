namespace Harmony.Share;

using System.Buffers.Binary;
using System.Buffers;
using System.Collections.Concurrent;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.IO.Compression;
using System.IO.Pipes;
using System.Linq.Expressions;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.Sockets;
using System.Reflection.Metadata;
using System.Runtime.Versioning;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using System.Threading.Channels;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using System.Windows.Threading;
using System.Xaml;
using Microsoft.CSharp.RuntimeBinder;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.Wpf;
using Application = System.Windows.Application;
using BinaryReader = System.IO.BinaryReader;
using BinaryWriter = System.IO.BinaryWriter;
using Binding = System.Windows.Data.Binding;
using Brush = System.Windows.Media.Brush;
using Brushes = System.Windows.Media.Brushes;
using Button = System.Windows.Controls.Button;
using Cursor = System.Windows.Input.Cursor;
using CursorType = System.Windows.Input.Cursors;
using FileInfo = System.IO.FileInfo;
using FrameworkElement = System.Windows.FrameworkElement;
using Image = System.Windows.Controls.Image;
using Key = System.Windows.Input.Key;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MouseEventArgs = System.Windows.Input.MouseEventArgs;
using MouseButtonEventArgs = System.Windows.Input.MouseButtonEventArgs;
using ModifierKeys = System.Windows.Input.ModifierKeys;
using Orientation = System.Windows.Controls.Orientation;
using OpenFileDialog = Microsoft.Win32.OpenFileDialog;
using Panel = System.Windows.Controls.Panel;
using Path = System.IO.Path;
using Point = System.Windows.Point;
using Rect = System.Windows.Rect;
using RgbColor = System.Drawing.Color;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using MessageBoxResult = System.Windows.MessageBoxResult;
using Size = System.Windows.Size;
using Slider = System.Windows.Controls.Slider;
using Stream = System.IO.Stream;
using Thickness = System.Windows.Thickness;
using UserControl = System.Windows.Controls.UserControl;
using WpfColor = System.Windows.Media.Color;
using WindowStyle = System.Windows.WindowStyle;
using Line = System.Windows.Shapes.Line;
using VisualTreeHelper = System.Windows.Media.VisualTreeHelper;
using ColorConverter = System.Windows.Media.ColorConverter;

internal sealed record NativeCaptureRequest(
    string SessionId,
    string SourceKind,
    long WindowHandle,
    int MonitorIndex,
    string Label,
    string LiveKitUrl,
    string LiveKitToken,
    bool Sound,
    string Quality,
    int SourceWidth,
    int SourceHeight,
    int TargetHeight,
    int FrameRate,
    int BitrateOffset,
    uint AudioProcessId,
    bool Microphone,
    int GameRtpPort = 0,
    bool UseLegacyWindowCapture = false,
    bool SourceMatched = false,
    bool HdrWindow = false);

internal sealed record NativeCaptureStartResult(
    bool Started,
    string Error = "",
    string Encoder = "");
