/*
 * Draws a calibrated scale bar onto a bitmap as a row of segments whose tick spacing comes from
 * the calibration ratio. DrawToBitmap reads position, length, thickness, density, colour and font
 * from the RetGUI panel made in the constructor. It steps a tick position with GetNextTick and
 * groups every density-th tick into a segment whose fill pattern depends on ScaleType. An optional
 * label shows the measured length in calibrated units. Each GUI property change is reported to the
 * rack through OnParamChanged, and Load and Unload add and remove the panel from the filter grid.
 */
using System;
using System.ComponentModel;
using System.Drawing;

namespace Bralator.Filters.Reticle
{
	class RetScaleBar : ReticleShape
	{
		public ScaleBarType ScaleType { get; set; }

		/// <summary>
		/// The panel is created with ReticleType.ScaleBar1 for every ScaleType, and thickness
		/// starts at combo index 7.
		/// </summary>
		public RetScaleBar(ReticleFilter fb, ScaleBarType type)
		{
			RetFilter = fb;
			ScaleType = type;

			RGUI = new RetGUI(fb, ReticleType.ScaleBar1);
			RGUI.retThickCb.SelectedIndex = 7;
			RGUI.PropertyChanged += new PropertyChangedEventHandler(RetScaleBarGUIPropertyChanged);
		}

		/// <summary>
		/// Copies position changes into their text boxes; every property change, listed or not, is
		/// reported to the rack.
		/// </summary>
		void RetScaleBarGUIPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			switch (e.PropertyName)
			{
				case "PositionX":
					RGUI.xPosTb.Text = RGUI.PositionX;
					break;
				case "PositionY":
					RGUI.yPosTb.Text = RGUI.PositionY;
					break;
			}

			RetFilter.FltRack.OnParamChanged(RetFilter);
		}

		public override void SetDimensions(int width, int height)
		{
			RGUI.SetDimensions(width, height);
		}

		/// <summary>
		/// Returns x advanced by one tick step in pixels. The ratio is scaled by its power of ten
		/// to a value between 1 and 10, then multiplied by 5 or 2 so the step lands between 4 and
		/// 10 px. Coef 3 gives 3×2=6, coef 1.5 gives 7.5, and coef 0.05 with divisor 0.01 gives
		/// 200×0.01=2, then 4.
		/// </summary>
		double GetNextTick(double x, double divisor, double coef)
		{
			double value = 0;

			if (coef < 1)
				value = (10 / coef) * divisor;
			else
				value = coef / divisor;

			if (value < 2)
				value = value * 5;

			if (value >= 2 && value < 5)
				value = value * 2;

			return x + value;
		}

		/// <summary>
		/// Largest power of ten not above |coef|: 250 gives 100 and 0.05 gives 0.01.
		/// </summary>
		double GetDivisor(double coef)
		{
			double power = Math.Floor(Math.Log10(Math.Abs(coef)));

			return Math.Pow(10, power);
		}

		public override void DrawToBitmap(Bitmap bmp)
		{
			#region parameters
			var density = RGUI.Density;

			var enableScaleDistanceInString = RGUI.scaleChB.IsChecked == true;

			var measureUnitString = RGUI.unitsChB.IsChecked == true ? RetFilter.FltRack.MWnd.CalWnd.Units : string.Empty;

			// relation pixel/measure unit, for instance, 1mm = 100 pixels. 
			var pixelMeasureRelation = RetFilter.FltRack.MWnd.CalWnd.Ratio;

			Point drawingPosition = RGUI.DrawingPosition;

			var desiredScaleBarResult = RGUI.Dimension;

			int thickness = RGUI.Thickness;

			var drawingColor = RGUI.DrawingColor;
			#endregion

			#region vars initialization
			Point start = Point.Empty, end = Point.Empty;
			Point currStart = Point.Empty, currEnd = Point.Empty;
			int width = bmp.Width, height = bmp.Height;
			// The desired length is taken as a percentage of image width, so on an 800 px image a
			// dimension of 50 gives a 400 px bar centred on X.
			double rectify = width / 100.0;
			double rectifyY = height / 100.0;
			var halfResult = desiredScaleBarResult / 2.0;
			var fontSize = RGUI.FontSize;
			// font creation
			var font = new Font("Tahoma", fontSize);
			var ascent = font.FontFamily.GetCellAscent(FontStyle.Regular);
			var descent = font.FontFamily.GetCellDescent(FontStyle.Regular);
			// Converts the font's design-unit ascent and descent to points at fontSize; their sum
			// is the line height before DPI scaling.
			var lineSpaceAscentPxSize = fontSize * ascent / font.FontFamily.GetEmHeight(FontStyle.Regular);
			var lineSpaceDescentPxSize = fontSize * descent / font.FontFamily.GetEmHeight(FontStyle.Regular);
			var lineSpacePx = lineSpaceAscentPxSize + lineSpaceDescentPxSize;
			var fontMargin = 1;
			var stringFormat = new StringFormat { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center };
			Rectangle rect;
			SolidBrush fillBrush;
			Rectangle fillRect;
            #endregion

			using (var gfx = Graphics.FromImage(bmp))
			{
				var dpiY = gfx.DpiY;

				// evita NaN que acontece quando o device context ainda não foi inicializado (dpiY ==0)
				if (Math.Abs(dpiY) < 0.01) dpiY = 96;

				// Converts points to pixels at 72 points per inch, so 15 pt at 96 dpi becomes 20
				// px; the margin then adds one percent of the image height.
				lineSpacePx = (int)(lineSpacePx * dpiY / 72f);
				lineSpacePx += (int)(fontMargin * rectifyY);

				// start and end points of bar
				start = new Point((int)(drawingPosition.X - halfResult * rectify), height - drawingPosition.Y);
				end = new Point((int)(drawingPosition.X + halfResult * rectify), height - drawingPosition.Y);

				#region draw
				currStart = start;
				currEnd = end;
				var pen = new Pen(drawingColor, 1.0F);

				double x = currStart.X;
				var divisor = GetDivisor(pixelMeasureRelation);
				int iterations = 0, drawCount = 0, measuredWidth = 0;
				double borderMeasureValue = 0;
				// x is a double, so fractional steps accumulate; each segment ends at the
				// truncated x and the remainder carries into the next. The loop runs until the
				// segment start passes the end, so the last segment may extend past end.X.
				while (currStart.X <= currEnd.X)
				{
					iterations++;

					x = GetNextTick(x, divisor, pixelMeasureRelation);

					// Only every density-th tick closes a segment; with step 7.5 and density 2,
					// segments are 15 px each.
					if (iterations % density == 0)
					{
						int scaleRectWidth = (int)(x - currStart.X);
						measuredWidth += scaleRectWidth;

						// distance from the bar start to the current tick
						borderMeasureValue = Math.Round((x - start.X) * pixelMeasureRelation, 2);

						// creates rectangle from currStart and (x - currStart.X, thickness * 2)
						rect = new Rectangle(new Point(currStart.X, currStart.Y), new Size(scaleRectWidth, (thickness * 2)));

						// creates scale drawing brush
						fillBrush = new SolidBrush(drawingColor);
						// creates filling rectangle
						fillRect = Rectangle.Empty;

						// parametrized scale drawing
						switch (ScaleType)
						{
							case ScaleBarType.Type1:
								// type 1 - palette of only one color
								if (drawCount % 2 == 0)
								{
									gfx.FillRectangle(fillBrush, rect);
								}
								break;
							case ScaleBarType.Type2:
								// type 2 - scales alternately filled in their upper and lower halves

								if (drawCount % 2 == 0)
								{
									fillRect = new Rectangle(rect.X, rect.Y, rect.Width, rect.Height / 2);
								}
								else
								{
									fillRect = new Rectangle(rect.X, rect.Y + (rect.Height / 2), rect.Width, rect.Height / 2);
								}
								gfx.FillRectangle(fillBrush, fillRect);

								break;
							case ScaleBarType.Type3:
								// type 3 - first scale subdivided into alternating parts (10 or 5, depending on its width),
								// after first scale all scales drawn as type 2

								// after first scale fill alternating halves
								if (drawCount > 0)
								{
									if (drawCount % 2 == 0)
									{
										fillRect = new Rectangle(rect.X, rect.Y, rect.Width, rect.Height / 2);
									}
									else
									{
										fillRect = new Rectangle(rect.X, rect.Y + (rect.Height / 2), rect.Width, rect.Height / 2);
									}
									gfx.FillRectangle(fillBrush, fillRect);
								}
								else
								{
									// Reached only for the first segment, where drawCount is 0.
									int xSize = 0;
									int fillDrawCount = 0;
									int widthCopy = rect.Width;
									// first scale subdivided when wide enough
									if (rect.Width > 25)
									{
										for (int i = 0; i < 10; i++)
										{
											// Each part is the remaining width divided by the
											// parts left, rounded, so error never accumulates and
											// the last part takes exactly what is left. A width of
											// 27 splits as 3,3,3,3,2,3,2,3,2,3, because Math.Round
											// sends 2.5 to 2.
											xSize = (int)Math.Round(widthCopy / (10f - i));

											// In the ten-part branch the first part fills the
											// bottom half; in the five-part branch below, the
											// first part fills the top.
											if (fillDrawCount % 2 != 0)
											{
												fillRect = new Rectangle(rect.X + rect.Width - widthCopy, rect.Y, xSize, rect.Height / 2);
											}
											else
											{
												fillRect = new Rectangle(rect.X + rect.Width - widthCopy, rect.Y + (rect.Height / 2), xSize, rect.Height / 2);
											}

											gfx.FillRectangle(fillBrush, fillRect);

											fillDrawCount++;
											widthCopy = widthCopy - xSize;
										}
									}
									else if (rect.Width > 15)
									{
										for (int i = 0; i < 5; i++)
										{
											xSize = (int)Math.Round(widthCopy / (5f - i));

											if (fillDrawCount % 2 == 0)
											{
												fillRect = new Rectangle(rect.X + rect.Width - widthCopy, rect.Y, xSize, rect.Height / 2);
											}
											else
											{
												fillRect = new Rectangle(rect.X + rect.Width - widthCopy, rect.Y + (rect.Height / 2), xSize, rect.Height / 2);
											}

											gfx.FillRectangle(fillBrush, fillRect);

											fillDrawCount++;
											widthCopy = widthCopy - xSize;
										}
									}
									else
									{
										// scale too narrow to be subdivided
										if (drawCount % 2 == 0)
										{
											fillRect = new Rectangle(rect.X, rect.Y, rect.Width, rect.Height / 2);
										}
										else
										{
											fillRect = new Rectangle(rect.X, rect.Y + (rect.Height / 2), rect.Width, rect.Height / 2);
										}
										gfx.FillRectangle(fillBrush, fillRect);
									}
								}
								break;
						}

						// draws rectangle border
						gfx.DrawRectangle(pen, rect);
						fillBrush.Dispose();

						// Advancing by the truncated width keeps the segments touching with no
						// gaps.
						currStart.X += scaleRectWidth;
						drawCount++;
					}

				}
				pen.Dispose();

				#region distance mark
				if (enableScaleDistanceInString)
				{
					// Because Y counts from the bottom, a bar in the lower half gets its label
					// above it and a bar in the upper half gets it below, 3 px clear of the bar,
					// which is twice the thickness tall.
					var borderMarkStringPos = drawingPosition.Y < height / 2f ?
						new Point(start.X, start.Y - lineSpacePx - 3) : new Point(start.X, start.Y + (thickness * 2) + 3);

					// The label box spans the total drawn width, and the text is centred in it.
					var borderMarkStringRect = new Rectangle(borderMarkStringPos, new Size(measuredWidth, lineSpacePx));
					using (var labelBrush = new SolidBrush(drawingColor))
					{
						gfx.DrawString(borderMeasureValue + " " + measureUnitString, font, labelBrush, borderMarkStringRect, stringFormat);
					}
				}
				#endregion
				#endregion
			}
			font.Dispose();
			stringFormat.Dispose();
		}

		public override void Load()
		{
			RetFilter.filterGrid.Children.Add(RGUI);
		}

		public override void Unload()
		{
			RetFilter.filterGrid.Children.Remove(RGUI);
		}
	}
}
