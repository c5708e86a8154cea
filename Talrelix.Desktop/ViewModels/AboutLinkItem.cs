using System;
using System.Collections.Concurrent;
using System.Net.Mail;
using System.Runtime.CompilerServices;

using Avalonia.Media;

using CommunityToolkit.Mvvm.Input;

using Microsoft.Extensions.DependencyInjection;

namespace Talrelix.Desktop.ViewModels;

public sealed record AboutLinkItem(string Label, Uri Uri, string IconPath);
