/*
 * Runs a glider flight simulator: a main menu with an animated gradient, a flight loop that moves
 * a 3D camera over a textured map, cockpit instruments, sounds, on-screen messages and an
 * end-of-flight summary. StartSession resets state, renders the map with a time-of-day palette and
 * launches MovePlane, an async loop that derives speed and descent from the camera's look and up
 * vectors, logs one sample per second to FlightLog and the chart, and redraws the view until the
 * glider reaches the ground or the map's far edge. The key handlers tilt the camera through
 * RotatePlaneXAxis and RotatePlaneYAxis, which change the same camera vectors the loop reads each
 * iteration. These async loops interleave on the UI thread at their awaits, sharing fields such as
 * OnPause, stallTime and the cloud counters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Media.Imaging;
using System.Windows.Media.Media3D;

namespace WpfApp2 {

    public partial class MainWindow : Window {

        /// <summary>
        /// Order matters: StartAnimations applies entries 0 and 1 to the two gradient stops and
        /// entry 2 to the brush start point.
        /// </summary>
        private List<AnimationTimeline> animations;
        /// <summary>
        /// Altitude in feet plotted against the sample number; StartSession clears it for each new
        /// flight.
        /// </summary>
        private ScottPlot.Plottable.ScatterPlotList<double> ChartList;

        /// <summary>
        /// Opened in LoadAudio; played by ShowScreenMessage, the crash branch and the flight loop
        /// respectively.
        /// </summary>
        MediaPlayer warningMessagePlayer = new MediaPlayer();
        MediaPlayer infoMessagePlayer = new MediaPlayer();
        MediaPlayer gliderCrashPlayer = new MediaPlayer();
        MediaPlayer glidingPlayer = new MediaPlayer();

        /// <summary>
        /// Latch so the low-altitude notice shows once per descent below 2000 ft; it re-arms only
        /// after climbing above 2500 ft, so hovering near 2000 ft does not repeat it.
        /// </summary>
        bool showCloseTerrainMessage = false;
        /// <summary>
        /// Rises by one per loop iteration while the glider climbs too steeply and falls by one
        /// otherwise; passing 60 sets fullStall, which clears only once the counter is back at
        /// zero.
        /// </summary>
        int stallTime = 0;
        bool fullStall = false;

        Random shakeRandom = new Random();
        /// <summary>
        /// Offset applied to the cabin on one iteration and taken back on the next, so the shake
        /// never accumulates.
        /// </summary>
        double shakeShift = 0;

        Random cloudRandom = new Random();
        /// <summary>
        /// Iterations left before a new cloud may start; cloudTime holds the growth iterations of
        /// the current cloud.
        /// </summary>
        int cloudDelay = 250;
        int cloudTime = 0;

        /// <summary>
        /// Starting at MinValue makes the first loop iteration write a sample at once.
        /// </summary>
        DateTime FlightLogLastWrite = DateTime.MinValue;
        /// <summary>
        /// One entry per second of unpaused flight; its Count doubles as the flight time in
        /// seconds.
        /// </summary>
        List<PlaneStats> FlightLog = new List<PlaneStats>();
        TimeSpan FlightTime = TimeSpan.Zero;

        /// <summary>
        /// Properties a palette leaves out keep their defaults: null brushes draw no filter, and an
        /// unset Lighting is replaced with white in RenderMap.
        /// </summary>
        Dictionary<TimeOfDay, MapColorPalette> MapColorPalettes = new Dictionary<TimeOfDay, MapColorPalette>() {
            {
                TimeOfDay.Morning, new MapColorPalette() {
                    Sky = new SolidColorBrush(Color.FromRgb(166, 208, 221)),
                    MapFog = Colors.LightBlue,
                    MapFilter = new SolidColorBrush(Color.FromArgb(50, 141, 184, 203)),
                    CabinFilter = new SolidColorBrush(Color.FromArgb(50, 50, 70, 77)),
                    SunColor = Color.FromArgb(150, 255, 255, 255)
                }
            },
            {
                TimeOfDay.Day, new MapColorPalette() {
                    Sky = new SolidColorBrush(Color.FromRgb(73, 158, 218)),
                    MapFog = Color.FromRgb(76, 164, 227),
                    MapFilter = new SolidColorBrush(Color.FromArgb(50, 6, 157, 129)),
                    SunColor = Colors.White
                }
            },
            {
                TimeOfDay.Evening, new MapColorPalette(){
                    Sky = new SolidColorBrush(Color.FromRgb(205, 166, 124)),
                    MapFog = Color.FromRgb(239, 210, 165),
                    CabinFilter = new SolidColorBrush(Color.FromArgb(30, 111, 91, 3)),
                    SunColor = Color.FromArgb(255, 253, 234, 171),
                    Lighting = Color.FromRgb(227, 210, 199)
                }
            }, 
            {
                TimeOfDay.Night, new MapColorPalette(){
                    Sky = new SolidColorBrush(Color.FromRgb(5, 10, 22)),
                    MapFog = Color.FromRgb(30, 36, 51),
                    CabinFilter = new SolidColorBrush(Color.FromArgb(200, 1, 1, 2)),
                    Lighting = Color.FromRgb(46, 72, 116),
                    DarkClouds = true
                }
            },
        };

        /// <summary>
        /// Styles the chart with transparent backgrounds and adds a marker-less white series; the
        /// start button is enabled later by Viewport3D_Loaded once audio is opened.
        /// </summary>
        public MainWindow() {
            InitializeComponent();
            chart.Plot.Style(System.Drawing.Color.Transparent, System.Drawing.Color.Transparent, System.Drawing.Color.FromArgb(50, 255, 255, 255), System.Drawing.Color.White);
            ChartList = chart.Plot.AddScatterList(System.Drawing.Color.White, 2, markerShape: ScottPlot.MarkerShape.none);
            StartButton.Click += (s, e) => StartSession();
            InitializeAnimations();
            StartAnimations();
        }

        /// <summary>
        /// The From values are read from the brush's current state, so AutoReverse brings the menu
        /// back to its original colours; this must run before StartAnimations, which indexes the
        /// list.
        /// </summary>
        void InitializeAnimations() {
            animations = new List<AnimationTimeline>() {
                new ColorAnimation() {
                    From = mainMenuGradient.GradientStops[0].Color,
                    To = Color.FromRgb(0,24,66),
                    Duration = TimeSpan.FromSeconds(7),
                    RepeatBehavior = RepeatBehavior.Forever,
                    AutoReverse = true,
                },
                new ColorAnimation() {
                    From = mainMenuGradient.GradientStops[1].Color,
                    To = Color.FromRgb(9,11,58),
                    Duration = TimeSpan.FromSeconds(7),
                    RepeatBehavior = RepeatBehavior.Forever,
                    AutoReverse = true,
                }, 
                new PointAnimation() {
                    From = mainMenuGradient.StartPoint,
                    To = new Point(1,0),
                    Duration = TimeSpan.FromSeconds(7),
                    RepeatBehavior = RepeatBehavior.Forever,
                    AutoReverse = true,
                },
            };
        }

        void StartAnimations() {
            mainMenuGradient.GradientStops[0].BeginAnimation(GradientStop.ColorProperty, animations[0]);
            mainMenuGradient.GradientStops[1].BeginAnimation(GradientStop.ColorProperty, animations[1]);
            mainMenuGradient.BeginAnimation(LinearGradientBrush.StartPointProperty, animations[2]);
        }

        /// <summary>
        /// Passing null to BeginAnimation removes the animation, so each property returns to its
        /// base value.
        /// </summary>
        void StopAnimations() {
            mainMenuGradient.GradientStops[0].BeginAnimation(GradientStop.ColorProperty, null);
            mainMenuGradient.GradientStops[1].BeginAnimation(GradientStop.ColorProperty, null);
            mainMenuGradient.BeginAnimation(LinearGradientBrush.StartPointProperty, null);
        }

        /// <summary>
        /// The start button only becomes usable after the four players have been opened.
        /// </summary>
        private async void Viewport3D_Loaded(object sender, RoutedEventArgs e) {
            await LoadAudio();
            StartButton.IsEnabled = true;
        }

        private async Task LoadAudio() {
            // Work runs on a pool thread, but each Open is marshalled back through the player's
            // Dispatcher because the players were created on the UI thread. Any exception is
            // swallowed, so players after a failing one stay unopened while the start button is
            // still enabled.
            await Task.Run(() => {
                try {
                    warningMessagePlayer.Dispatcher.Invoke(() => {
                        warningMessagePlayer.Open(new Uri("Audio/WarningMessageSound.mp3", UriKind.Relative));
                    });
                    infoMessagePlayer.Dispatcher.Invoke(() => {
                        infoMessagePlayer.Open(new Uri("Audio/InfoMessageSound.mp3", UriKind.Relative));
                    });
                    gliderCrashPlayer.Dispatcher.Invoke(() => {
                        gliderCrashPlayer.Open(new Uri("Audio/GliderCrashSound.mp3", UriKind.Relative));
                    });
                    glidingPlayer.Dispatcher.Invoke(() => {
                        glidingPlayer.Open(new Uri("Audio/GlidingSound.mp3", UriKind.Relative));
                    });
                } catch { }
            });
        }

        /// <summary>
        /// Each iteration is one simulation step, paced by Task.Delay(1) and therefore by timer
        /// resolution. The loop ends by returning on ground contact, or by leaving once Y reaches
        /// 0.25, after which it turns the glider and starts itself again.
        /// </summary>
        async void MovePlane() {
            glidingPlayer.Play();
            while (camera.Position.Y < 0.25) {
                // LookDirection.Z is negative when looking down, so Z+1 is a descent when below
                // -1. With Z=-2 and speedRatio 1: decline = -1/10000 = -0.0001 and speed = 2/10000
                // = 0.0002, then speed shrinks by |roll|/5000 of itself.
                double decline = (camera.LookDirection.Z + 1) / 10000 * speedRatio;
                double speed = Math.Abs(camera.LookDirection.Z) / 10000 * speedRatio;
                speed -= Math.Abs(camera.UpDirection.X) / 5000 * speed; //Кэоффициент скорости падения из-за крена

                // 0.0002 converts to about 66.7 km/h; negative speeds are shown as 0.
                double km = ProgramSpeedToKmH(speed);
                if (km < 0)
                    km = 0;
                
                // Z=0.30 converts to about 7280 ft.
                double ft = ProgramHeightToFt(camera.Position.Z);

                // Derived from the sample count, so the displayed time does not advance during a
                // pause.
                FlightTime = TimeSpan.FromSeconds(FlightLog.Count);

                if (!OnPause) {
                    flightStats.Content = (km > 400 ? "400+" : (Math.Round(km)).ToString()) + " км/ч" + $"{Environment.NewLine}{Math.Round(ft)} ft" + $"{Environment.NewLine}{FlightTime}";
                    //Запись лога полёта
                    if (DateTime.Now - FlightLogLastWrite >= TimeSpan.FromSeconds(1)) {
                        // Raw program units are stored; conversion to km/h and ft happens only on
                        // display and in the summary.
                        FlightLog.Add(new PlaneStats() { Decline = decline, Speed = speed, Slope = camera.UpDirection.X, Height = camera.Position.Z});
                        FlightLogLastWrite = DateTime.Now;

                        // X is the sample number, i.e. seconds of flight.
                        ChartList.Add(FlightLog.Count, ft);
                        chart.Plot.AxisAutoX();
                        chart.Plot.AxisAutoY();
                        chart.Render();
                    }
                }

                // Stall detection uses decline before the climb cap below, so a steep nose-up (Z
                // above about -0.1 at 100% speed) still counts.
                if (decline > 9 * Math.Pow(10, -5))
                    stallTime++;
                else if (stallTime > 0)
                    stallTime--;
                else
                    fullStall = false;
                // Example: stallTime 61 subtracts about 0.00047 per step, a fast sink.
                if (fullStall)
                    decline -= stallTime / 130000.0;
                // Fires every iteration while stalled, but ShowScreenMessage ignores calls while a
                // message is visible.
                if (stallTime > 60) {
                    fullStall = true;
                    ShowScreenMessage("Сваливание! Планер теряет высоту", ScreenMessageType.Warning);
                }

                if (Math.Abs(camera.UpDirection.X) > 0.13) {
                    ShowScreenMessage("Опасный угол крена! Крылья теряют подъёмную силу", ScreenMessageType.Warning);
                }

                if (ft <= 2000 && !showCloseTerrainMessage) {
                    ShowScreenMessage("Высота полёта - 2 000 футов над землёй", ScreenMessageType.Info);
                    showCloseTerrainMessage = true;
                } else if (ft > 2500)
                    showCloseTerrainMessage = false;

                // Caps the climb rate after stall detection, so climbing is limited without hiding
                // a stall.
                if (decline > 3.5 * Math.Pow(10, -5))
                    decline = 3.5 * Math.Pow(10, -5);

                // Roll always adds sink: UpDirection.X 0.1 subtracts about 0.000143.
                if (camera.UpDirection.X != 0)
                    decline -= Math.Abs(camera.UpDirection.X) / 700;
                // Ceiling at Z 0.45, about 10,920 ft; climbing stops there but descent still
                // applies.
                if (camera.Position.Z >= 0.45 && decline > 0)
                    decline = 0;

                if (!OnPause) {
                    // Y is the forward axis and Z the altitude.
                    camera.Position = new Point3D(camera.Position.X, camera.Position.Y + speed, camera.Position.Z + decline); //Изменение позиции
                    // A smaller near plane close to the ground keeps nearby terrain from being
                    // clipped.
                    camera.NearPlaneDistance = camera.Position.Z < 0.1 ? 0.02 : 0.125;
                    // Cloud cycle: a new cloud starts only with no cloud showing, the nose not
                    // below -2.5 and no roll; it grows while cloudTime is positive, then fades by
                    // speed*50 per step. When it has faded, the next delay is shorter at altitude,
                    // e.g. Z 0.3 gives Next(300,600)-90, i.e. 210 to 509 iterations.
                    if (cloudDelay == 0) {
                        if (cloud.RadiusX == 0 && camera.LookDirection.Z > -2.5 && camera.UpDirection.X == 0)
                            cloudTime = cloudRandom.Next(150, 250);
                        if (cloudTime > 0) {
                            cloud.RadiusX += 0.01;
                            cloud.RadiusY += 0.01;
                        } else
                            cloud.Opacity -= speed * 50;
                        if (cloud.Opacity <= 0) {
                            cloudDelay = (int)(cloudRandom.Next(300, 600) - camera.Position.Z * 300);
                            cloud.RadiusX = cloud.RadiusY = 0;
                            cloud.Opacity = 1;
                        } else
                            cloudTime--;
                    }
                    else if (cloud.RadiusX == 0)
                        cloudDelay--;
                    // Also drains growth with speed: 0.0002 truncates to 0, so only from 0.0005
                    // (about 167 km/h) does speed shorten a cloud.
                    cloudTime -= (int)(speed * 2000);
                }

                if (camera.LookDirection.Z > 0)
                    camera.LookDirection = new Vector3D(camera.LookDirection.X, camera.LookDirection.Y, -0.1); //Взгляд прямо перед собой
                // Example: Z=-2 at altitude 0.3 gives 2 + 1 + (1 - 1.05) = 2.95 star units;
                // looking down or flying higher shrinks the sun row.
                sunSize.Height = new GridLength(-camera.LookDirection.Z + 1 + (1 - camera.Position.Z * 3.5), GridUnitType.Star); //Размер обзора
                // Example: looking at Z=-2 with no roll gives 0, Z=-1 gives 1; roll fades it
                // further.
                sun.Opacity = 2 + camera.LookDirection.Z - (Math.Abs(camera.UpDirection.X) * (-camera.LookDirection.Z * 5)); //Прозрачность солнца

                // When rolled, a white glare grows with roll angle; when level, the tint turns
                // dark once looking below Z=-1.
                if (camera.UpDirection.X != 0) {
                    cabinGradient.GradientStops[0].Color = Colors.White;
                    cabinGradient.GradientStops[1].Color = Colors.Transparent;
                    cabinGradient.Opacity = Math.Abs(camera.UpDirection.X) * 0.35;
                    cabinGradient.GradientStops[0].Offset = Math.Abs(camera.UpDirection.X) * 1.2;
                } else {//Подсветка кабины
                    cabinGradient.Opacity = Math.Abs(2.2 + camera.LookDirection.Z) / 10;
                    cabinGradient.GradientStops[0].Color = camera.LookDirection.Z < -1 ? Colors.Black : Colors.White;
                    cabinGradient.GradientStops[1].Color = camera.LookDirection.Z < -1 ? Colors.Black : Colors.Transparent;
                }
                // Dark tint is capped at 0.35 and white glare at 0.25.
                if (cabinGradient.GradientStops[0].Color == Colors.Black && cabinGradient.Opacity > 0.35)
                    cabinGradient.Opacity = 0.35;
                if (cabinGradient.GradientStops[0].Color == Colors.White && cabinGradient.Opacity > 0.25)
                    cabinGradient.Opacity = 0.25;

                // Looking down zooms the cabin slightly: Z=-2 gives 1.02; the 1.11 cap is reached
                // at Z=-11.
                double scale = 1 + -camera.LookDirection.Z / 100;
                cabinScale.ScaleX = cabinScale.ScaleY = scale > 1.11 ? 1.11 : scale;//Смещение позиции кабины
                // Roll slides the cabin sideways: UpDirection.X 0.1 moves it 20 units left.
                cabinPosition.X = -camera.UpDirection.X * 200;

                if (!OnPause) {
                    // Shake grows with sink rate: decline -0.0001 gives range 1, so Next(-1,1)
                    // yields -1 or 0, a shift of -0.1 or 0 times the message scale.
                    if (shakeShift == 0) { //Смещение картинки в при сваливании
                        int range = (int)(-decline * 18000);
                        shakeShift = shakeRandom.Next(-range, range) / 10.0 * screenMessageScale.ScaleX;
                        cabinPosition.X += shakeShift;
                        cabinPosition.Y += shakeShift;
                    } else {
                        cabinPosition.X -= shakeShift;
                        cabinPosition.Y -= shakeShift;
                        shakeShift = 0;
                    }
                }

                // Loops the gliding sound by rewinding it once it reaches the end.
                if (glidingPlayer.NaturalDuration.HasTimeSpan && glidingPlayer.Position >= glidingPlayer.NaturalDuration.TimeSpan)
                    glidingPlayer.Position = TimeSpan.Zero;
                // Louder and faster with sink: decline -0.0001 gives volume 0.575 and playback
                // rate 1.075.
                glidingPlayer.Volume = 0.5 + -decline * 750;
                glidingPlayer.SpeedRatio = 0.5 + glidingPlayer.Volume;

                // Needle updates only up to 300 km/h and holds its last angle above. Examples: 50
                // km/h gives 150+50+50-32 = 218 degrees; 200 km/h gives 150+200+200^(1/1.07) ≈
                // 491.
                if (km <= 300)
                    arrowRotate.Angle = 150 + (km + Math.Pow(km, 1.0 / (km > 100 ? 1.07 : 1))) + (km < 100 ? -32 : 0); //150-585 градусов
                // Example: 7280 ft gives -70 + 262.8 ≈ 193 degrees.
                arrowRotate2.Angle = -70 + ft / 27.7; //70-1000 градусов
                // Snaps the indicator to 35-degree steps: rotate.Angle -40 rounds to -35.
                ledRotate.Angle = Math.Round(rotate.Angle / 35) * 35;
                // Example: decline -0.0001 gives 137 - 6.5 = 130.5 degrees.
                arrowRotate3.Angle = 137 + (decline * 65000);
                arrowShadow.Direction = arrowRotate.Angle;
                arrowShadow2.Direction = arrowRotate2.Angle;

                // Ground contact below about 243 ft. A soft landing needs the last five samples
                // (all of them when fewer exist) at or under 0.00022 speed, about 73 km/h, with
                // near-level roll, no full stall, the nose not below -2.5 and current roll within
                // 0.015; anything else is a crash.
                if (camera.Position.Z <= 0.01) {
                    if (FlightLog.Skip(FlightLog.Count - 5).All(a => a.Speed <= 0.00022 && Math.Abs(a.Slope) <= 0.05) && !fullStall && camera.LookDirection.Z >= -2.5 && Math.Abs(camera.UpDirection.X) <= 0.015) {
                        ShowEndOfFlightScreen(true); //Мягкое крушение без повреждений
                    }
                    else {
                        gliderCrashPlayer.Position = TimeSpan.Zero;
                        gliderCrashPlayer.Play();
                        await ShowCrashAnimation();
                        ShowEndOfFlightScreen();
                    }
                    return;
                }

                // Yields to the dispatcher so input, rendering and the rotation loops run between
                // steps.
                await Task.Delay(1);
                double positionY = Math.Round(camera.Position.Y, 3);
                double positionZ = Math.Round(camera.Position.Z, 3);
                double cameraY = Math.Round(camera.LookDirection.Y, 3);
                double cameraZ = Math.Round(camera.LookDirection.Z, 3);
                if (!OnPause && showCoords.IsChecked == true) //Отображение координат планера в реальном времени в заголовке окна
                    Title = $"Симулятор планера     POS  -  Y:{positionY} Z:{positionZ}     LOOK  -  Y:{cameraY} Z:{cameraZ}    UP_LOOK  -  X:{camera.UpDirection.X}";
            }
            //Reset rotation
            for (int i = 0; i < 12; i++) {
                // At the map edge the scene is turned rather than the camera: 12 steps of 3
                // degrees plus 144 make 180 degrees; the camera then returns to the start Y,
                // keeping altitude, and the loop restarts without being awaited.
                rotate.Angle += 3;
                await Task.Delay(1);
            }
            rotate.Angle += 144;
            camera.Position = new Point3D(camera.Position.X, -0.8, camera.Position.Z);
            ShowScreenMessage("Планер достиг края карты и был развёрнут на 180 градусов", ScreenMessageType.Info);
            MovePlane();
        }

        /// <summary>
        /// Example: 0.0003 program units is about 100 km/h.
        /// </summary>
        double ProgramSpeedToKmH(double speed) => speed * 333333;

        /// <summary>
        /// Example: 0.45 is about 10,920 ft.
        /// </summary>
        double ProgramHeightToFt(double height) => height * 24266;

        /// <summary>
        /// Applies the palette to sky, cabin tint, sun, clouds and light, then composes the ground
        /// texture: the map is drawn scaled down by the divisor in the selected mapResize tag,
        /// overlaid with the palette filter and a radial fog that is clear at the centre and
        /// fog-coloured at the edges, and rendered into a 96 DPI bitmap used as the image brush.
        /// </summary>
        void RenderMap(string mapTexture, MapColorPalette palette) {
            grid.Background = palette.Sky; //sky background
                
            cabinFilterRect.Fill = palette.CabinFilter;

            (sun.Fill as RadialGradientBrush).GradientStops[0].Color = palette.SunColor;
            if (palette.DarkClouds) {
                cloud.GradientStops[0].Color = Color.FromRgb(12, 13, 27);
                cloud.GradientStops[1].Color = Color.FromArgb(0, 12, 13, 27);
            } else {
                cloud.GradientStops[0].Color = Colors.White;
                cloud.GradientStops[1].Color = Colors.Transparent;
            }
            // An unset Lighting colour (all channels zero) falls back to white light, so a
            // palette cannot set pure black lighting.
            if (palette.Lighting.R != 0 || palette.Lighting.G != 0 || palette.Lighting.B != 0)
                light.Color = palette.Lighting;
            else
                light.Color = Colors.White;

            var bitmap = new BitmapImage(new Uri(new Uri(AppContext.BaseDirectory), mapTexture));
            int resize = int.Parse(((ComboBoxItem)mapResize.SelectedItem).Tag.ToString());
            // A tag of 2 halves the bitmap's width and height in device-independent units,
            // reducing the rendered texture's size.
            Rect rect = new Rect(0, 0, bitmap.Width / resize, bitmap.Height / resize);
            DrawingVisual drawingVisual = new DrawingVisual();
            DrawingContext drawingContext = drawingVisual.RenderOpen();
            drawingContext.DrawImage(bitmap, rect);
            drawingContext.DrawRectangle(palette.MapFilter, null, rect);
            var fogBrush = new RadialGradientBrush(Colors.Transparent, palette.MapFog);
            drawingContext.DrawRectangle(fogBrush, null, rect);
            drawingContext.Close();
            RenderTargetBitmap resizedImage = new RenderTargetBitmap((int)rect.Width, (int)rect.Height, 96, 96, PixelFormats.Pbgra32);
            resizedImage.Render(drawingVisual);
            image.ImageSource = resizedImage;
        }

        /// <summary>
        /// Paths resolve against the application base directory; the flag makes StartSession load
        /// these only once.
        /// </summary>
        private void LoadTextures() {
            cabinImage.Source = new BitmapImage(new Uri(new Uri(AppContext.BaseDirectory), "Textures\\cabin.png"));
            arrow1.Source = new BitmapImage(new Uri(new Uri(AppContext.BaseDirectory), "Textures\\arrow.png"));
            arrow2.Source = new BitmapImage(new Uri(new Uri(AppContext.BaseDirectory), "Textures\\arrow2.png"));
            arrow3.Source = new BitmapImage(new Uri(new Uri(AppContext.BaseDirectory), "Textures\\arrow3.png"));
            led.Source = new BitmapImage(new Uri(new Uri(AppContext.BaseDirectory), "Textures\\led.png"));
            texturesLoaded = true;
        }

        /// <summary>
        /// Counts roll inputs in progress; at most two run at once, and only the last to finish
        /// performs the return to level.
        /// </summary>
        int rotateXaxisPlaneQueue = 0;
        //Вращение по оси x очереди < 2
        async void RotatePlaneXAxis(bool left) {
            if (rotateXaxisPlaneQueue > 1)
                return;
            rotateXaxisPlaneQueue++;
            // About 20 steps of growing size, adding about 0.019 to the roll and 1.9 degrees to
            // the scene rotation in total; left rolls positive.
            for (double i = 0; i < 0.002; i += 0.0001) {
                camera.UpDirection = new Vector3D(camera.UpDirection.X + (left ? i : -i), camera.UpDirection.Y, camera.UpDirection.Z);
                rotate.Angle -= left ? i * 100 : -(i * 100);
                await Task.Delay(1);
            }
            if (rotateXaxisPlaneQueue > 0) rotateXaxisPlaneQueue--;
            if (rotateXaxisPlaneQueue > 0)
                return;
            // Levels out in fixed steps of 2.5% of the roll at that moment (about 40 steps),
            // pausing 40 ms minus roll*100 each time, never under 1 ms. The sign test follows the
            // pressed direction, so a roll of the opposite sign skips straight to the snap to
            // zero.
            double rotateToNormalSpeed = camera.UpDirection.X * 0.025;
            while (left ? camera.UpDirection.X > 0 : camera.UpDirection.X < 0) {
                camera.UpDirection = new Vector3D(camera.UpDirection.X - rotateToNormalSpeed, camera.UpDirection.Y, camera.UpDirection.Z);
                int delay = (int)(40 - Math.Abs(camera.UpDirection.X) * 100);
                await Task.Delay(delay < 1 ? 1 : delay);
            }
            camera.UpDirection = new Vector3D(0, camera.UpDirection.Y, camera.UpDirection.Z);
        }

        async void RotatePlaneYAxis(bool up) {
            // Pitch works only when nearly level. About 20 growing steps move Z by roughly 0.475;
            // the loop stops before Z would pass -0.05, keeping the view at or below the horizon.
            if (Math.Abs(camera.UpDirection.X) <= 0.03)
                for (double i = 0; i < 0.05; i += 0.0025) {
                    if (camera.LookDirection.Z + (up ? i : -i) > -0.05) {
                        break;
                    }
                    camera.LookDirection = new Vector3D(camera.LookDirection.X, camera.LookDirection.Y, camera.LookDirection.Z + (up ? i : -i));
                    await Task.Delay(1);
                }
        }

        /// <summary>
        /// Only one message shows at a time: calls made while one is visible, or with messages
        /// turned off, are dropped, not queued. Each message stays 1.75 seconds.
        /// </summary>
        async void ShowScreenMessage(string text, ScreenMessageType type) {
            if (screenMessage.Visibility != Visibility.Visible && showScreenMessages.IsChecked == true) {
                screenMessage.Content = "\t" + text + "\t";
                screenMessage.Visibility = Visibility.Visible;
                if (type == ScreenMessageType.Warning) {
                    screenMessage.Foreground = new SolidColorBrush(Color.FromRgb(120, 62, 2));
                    warningMessagePlayer.Position = TimeSpan.Zero;
                    warningMessagePlayer.Play();
                }
                else {
                    screenMessage.Foreground = new SolidColorBrush(Color.FromRgb(0, 112, 192));
                    infoMessagePlayer.Position = TimeSpan.Zero;
                    infoMessagePlayer.Play();
                }
                await Task.Delay(1750);
                screenMessage.Visibility = Visibility.Hidden;
            }
        }

        enum ScreenMessageType {
            Info, Warning
        }

        /// <summary>
        /// StartSession parses the time-of-day combo box tag by name, so the tags must match these
        /// names exactly.
        /// </summary>
        enum TimeOfDay {
            Morning, Day, Evening, Night
        }

        /// <summary>
        /// One per-second sample in raw program units; Slope is the roll taken from UpDirection.X.
        /// </summary>
        class PlaneStats {
            public double Speed { get; set; }
            public double Decline { get; set; }
            public double Slope { get; set; }
            public double Height { get; set; }
        }

        class MapColorPalette {
            public Brush Sky { get; set; }
            public Color MapFog { get; set; }
            public Brush MapFilter { get; set; }
            public Brush CabinFilter { get; set; }
            public Color SunColor { get; set; }
            public bool DarkClouds { get; set; }
            public Color Lighting { get; set; }
        }

        /// <summary>
        /// Flashes black and white three times, 30 ms each, ending on white; StartSession clears
        /// this background for the next flight.
        /// </summary>
        async Task ShowCrashAnimation() {
            cabinCanvas.Visibility = Visibility.Collapsed;
            screenMessage.Visibility = Visibility.Collapsed;
            for (int i = 0; i < 3; i++) {
                sunGrid.Background = Brushes.Black;
                await Task.Delay(30);
                sunGrid.Background = Brushes.White;
                await Task.Delay(30);
            }
        }

        /// <summary>
        /// Colours the summary by outcome, fills it from FlightLog maxima, then fades in the screen
        /// at 0.02 per step. After the screen is opaque, the flight grid is hidden and
        /// EndOfFlightScreenNow is set, so keys and clicks go back to the menu; the table then
        /// fades in while its top row shrinks, sliding it upward, and the tip fades in last.
        /// </summary>
        async void ShowEndOfFlightScreen(bool success=false) {
            glidingPlayer.Stop();

            EndOfFlightScreen.Background = success ? Brushes.White : Brushes.Black;
            EndOfFlightScreenTitle.Foreground = success ? Brushes.Black : Brushes.White;
            EndOfFlightScreenText.Foreground = success ? Brushes.DimGray : Brushes.Gainsboro;
            EndOfFlightScreenTip.Foreground = success ? Brushes.Gray : Brushes.Silver;
            EndOfFlightScreenText.Content = success ? "Планер успешно приземлился": "Планер был разрушен";

            foreach (var child in EndOfFlightScreenTable.Children) {
                if (child is Label)
                    (child as Label).Foreground = success ? Brushes.Black : Brushes.White;
                else if (child is Border)
                    (child as Border).BorderBrush = success ? Brushes.Gainsboro : new SolidColorBrush(Color.FromRgb(60, 60, 60));
            }

            cell1.Content = $"{FlightTime.Minutes} мин {FlightTime.Seconds} сек";
            cell2.Content = $"{Math.Round(ProgramSpeedToKmH(FlightLog.Max(m => m.Speed)), 2)} км/ч";
            cell3.Content = $"{Math.Round(ProgramHeightToFt(FlightLog.Max(m => m.Height)), 2)} ft";
           
            EndOfFlightScreenTip.Visibility = EndOfFlightScreen.Visibility = Visibility.Visible;
            EndOfFlightScreenTable.Opacity = EndOfFlightScreenTip.Opacity = EndOfFlightScreen.Opacity = 0;
            EndOfFlightScreenGrid.RowDefinitions[0].Height = new GridLength(1, GridUnitType.Star);
            while (EndOfFlightScreen.Opacity < 1) {
                EndOfFlightScreen.Opacity += 0.02;
                await Task.Delay(1);
            }
            grid.Visibility = Visibility.Collapsed;
            EndOfFlightScreenNow = true;
            double step = 0.08;
            // The step starts at 0.08 and drops by 0.01 every third iteration down to about 0.01,
            // so the table eases in; the row shrinks by half of each step.
            for (int i = 0; EndOfFlightScreenTable.Opacity < 1; i++) {
                EndOfFlightScreenTable.Opacity += step;
                EndOfFlightScreenGrid.RowDefinitions[0].Height = new GridLength(EndOfFlightScreenGrid.RowDefinitions[0].Height.Value - (step / 2), GridUnitType.Star);
                if (i % 3 == 0 && step > 0.01)
                    step -= 0.01;
                await Task.Delay(1);
            }
            while (EndOfFlightScreenTip.Opacity < 1) {
                EndOfFlightScreenTip.Opacity += 0.03;
                await Task.Delay(1);
            }
        }

        bool texturesLoaded = false;
        /// <summary>
        /// Resets the flight and starts MovePlane without awaiting it, so the loop runs alongside
        /// the de-blur below, which takes 100 steps of 0.1. The glider starts at Y -0.8 and Z 0.30,
        /// about 7280 ft, looking forward and down.
        /// </summary>
        async void StartSession() {
            if (!texturesLoaded)
                LoadTextures();
            StopAnimations();
            camera.Position = new Point3D(0, -0.8, 0.30);
            camera.LookDirection = new Vector3D(0, 9.7, -2);
            rotate.Angle = 0;
            stallTime = 0;
            fullStall = false;
            cloudDelay = 500;
            cloudTime = 0;
            sunGrid.Background = null;
            FlightLog.Clear();
            ChartList.Clear();
            // Example: a "50%" item gives speedRatio 0.5, halving both speed and descent per step.
            speedRatio = double.Parse(((ComboBoxItem)flightSpeed.SelectedItem).Content.ToString().Replace("%", string.Empty)) / 100;
            flightStats.Visibility = showStats.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            chart.Visibility = showStats.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            cabinCanvas.Visibility = drawCabin.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
            MainMenuCanvas.Visibility = Visibility.Collapsed;
            sun.Visibility = grid.Visibility = Visibility.Visible;
            blurEffect.Radius = 10;
            string map = ((ComboBoxItem)this.map.SelectedItem).Tag.ToString();
            string flightTime = ((ComboBoxItem)this.flightTime.SelectedItem).Tag.ToString();
            // The map tag names the file Maps\<tag>.png, and the time tag selects the palette.
            RenderMap("Maps\\" + map + ".png", MapColorPalettes[(TimeOfDay)Enum.Parse(typeof(TimeOfDay), flightTime)]);
            MovePlane();
            while (blurEffect.Radius > 0) {
                blurEffect.Radius -= 0.1;
                await Task.Delay(1);
            }
        }

        /// <summary>
        /// Restarts the menu gradient and hides the flight visuals; the flight grid was already
        /// collapsed by the end screen.
        /// </summary>
        void GoToMainMenu() {
            StartAnimations();
            MainMenuCanvas.Visibility = Visibility.Visible;
            EndOfFlightScreenNow = false;
            Title = "Симулятор планера";
            sun.Visibility = EndOfFlightScreenTip.Visibility = EndOfFlightScreen.Visibility = cabinCanvas.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The flight loop keeps running while paused but skips movement, logging and clouds; the
        /// gliding sound is muted rather than stopped.
        /// </summary>
        void Pause() {
            OnPause = !OnPause;
            Title = OnPause ? "Симулятор планера  -  ПАУЗА" : "Симулятор планера";
            glidingPlayer.IsMuted = OnPause;
        }

        bool EndOfFlightScreenNow = false;
        double speedRatio = 1;
        bool OnPause = false;

        /// <summary>
        /// Priority order: on the menu any key starts a flight, on the end screen any key returns
        /// to the menu, and in flight P or Pause toggles the pause while arrows or WASD steer
        /// unless paused.
        /// </summary>
        private void Window_KeyDown(object sender, KeyEventArgs e) {
            if (MainMenuCanvas.Visibility == Visibility.Visible) {
                StartSession();
            }
            else if (EndOfFlightScreenNow) {
                GoToMainMenu();
            }
            else if (grid.Visibility == Visibility.Visible) {
                if (e.Key == Key.Pause || e.Key == Key.P) {
                    Pause();
                }
                else if (!OnPause) {
                    if (e.Key == Key.Up || e.Key == Key.W) RotatePlaneYAxis(true);
                    else if (e.Key == Key.Down || e.Key == Key.S) RotatePlaneYAxis(false);
                    else if (e.Key == Key.Left || e.Key == Key.A) RotatePlaneXAxis(true);
                    else if (e.Key == Key.Right || e.Key == Key.D) RotatePlaneXAxis(false);
                }
            }

        }

        private void Window_MouseDown(object sender, MouseButtonEventArgs e) {
            if (EndOfFlightScreenNow)
                GoToMainMenu();
        }

        /// <summary>
        /// Scales relative to base sizes of 1200 width for messages and 800x481 for the menu; the
        /// chart takes a fifth of the width at a 2:1 ratio.
        /// </summary>
        private void Window_SizeChanged(object sender, SizeChangedEventArgs e) {
            screenMessageScale.ScaleY = screenMessageScale.ScaleX = this.ActualWidth / 1200;
            mainMenuScale.ScaleX = this.ActualWidth / 800;
            mainMenuScale.ScaleY = this.ActualHeight / 481;
            chart.Plot.YAxis.TickLabelStyle(fontSize: (float)(5 * this.ActualWidth / 800));
            chart.Width = this.ActualWidth / 5;
            chart.Height = chart.Width / 2;
        }

    }

}
