/*
 * Holds precomputed rectangles and day-column sizes for drawing a weather card.
 */
using System.Drawing;
namespace JalvaTec;
internal sealed record WeatherCardLayout(Rectangle Header,Rectangle Left,Rectangle Right,int DayColumns,int DayWidth,Rectangle[] Hints,Rectangle Status);
