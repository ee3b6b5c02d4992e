/*
 * Each tool pairs a key, a display name and a default size with a factory that makes a fresh
 * element for every placement. The constants are the base keys that callers compare a tool's Key
 * against. Icon tools extend the icon key with a suffix.
 */
using BelreLia.Core.Icons;
using BelreLia.Models;
using CommunityToolkit.Mvvm.Input;

namespace BelreLia.ViewModels;

/// <summary>
/// 一种可放置的工具定义，据此开始鼠标拖入式放置。
/// </summary>
/// <param name="Key">逻辑键（"text"/"barcode"/"table"/"icon:action"…），用于 Ribbon 二级条与逻辑枚举的双向映射。</param>
/// <param name="DisplayName">展示名。</param>
/// <param name="DefaultWidth">默认宽度（单位：文档单位）。</param>
/// <param name="DefaultHeight">默认高度。</param>
/// <param name="Create">工厂：生成具体的元素对象。</param>
public sealed record PlacementTool(
    string Key,
    string DisplayName,
    double DefaultWidth,
    double DefaultHeight,
    Func<ElementBase> Create)
{
    /// <summary>
    /// Keys are plain lowercase strings and comparing them with == is case-sensitive.
    /// </summary>
    public const string TextKey = "text";
    public const string BarcodeKey = "barcode";
    public const string ImageKey = "image";
    public const string TableKey = "table";
    public const string ShapeKey = "shape";
    public const string LineKey = "line";
    public const string SerialKey = "serial";
    public const string RfidRegionKey = "rfid";
    public const string IconKey = "icon";
}
