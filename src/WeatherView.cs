/*
 * Two positional records hold weather text already formatted as strings: one for each forecast
 * day, and one for the whole view, which lists those days.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace JalvaTec;

/// <summary>
/// A cell built without Date or Tone gets DateTime's default value and the Weekday tone.
/// </summary>
internal sealed record WeatherDayCell(
    string Label,
    WeatherKind Kind,
    string Sky,
    string Range,
    string Rain,
    bool RainHigh,
    DateTime Date = default,
    WeatherDayTone Tone = WeatherDayTone.Weekday);

/// <summary>
/// TodayTone likewise falls back to Weekday when it is not passed.
/// </summary>
internal sealed record WeatherView(
    string Header,
    string Place,
    string BaseLabel,
    string CurrentTemp,
    WeatherKind CurrentKind,
    string CurrentSky,
    string TodayRange,
    string TodayRain,
    bool TodayRainHigh,
    IReadOnlyList<WeatherDayCell> Days,
    IReadOnlyList<string> Hints,
    string Status,
    bool Offline,
    string TodayLabel = "",
    WeatherDayTone TodayTone = WeatherDayTone.Weekday);
