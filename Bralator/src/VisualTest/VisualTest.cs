/*
 * Drives the main window through repeating, timed sequences of workspace loads and of play, stop
 * and delete actions. Each RunTest method sets the interval of one shared DispatcherTimer, adds
 * its own Tick handler and starts the timer; StopTest stops it and removes every handler. The
 * handlers flip oddTick on each tick and act differently on odd and even ticks, so a workspace is
 * loaded on one tick and playback is switched on the next. Tick runs on the dispatcher thread, so
 * the handlers touch the window's controls directly.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

namespace Bralator.VisualTest
{
    public class VisualTest
    {
        private MainWindow  _mWnd;
        private DispatcherTimer _mainTimer;
        /// <summary>
        /// Holds the index of the step MainTimerTick1 runs. It and oddTick are shared by all four
        /// handlers and are not reset by StopTest, so a new run continues from their current
        /// values.
        /// </summary>
        private int	     testNum = 1;
        private bool         oddTick;

        //---------------------------------------------------------------------
        public VisualTest(MainWindow mw)
        {
            _mWnd = mw;
            _mainTimer = new DispatcherTimer();
        }
        
        //-----------------------------------------------------
        //--Run
        //-----------------------------------------------------
        public void RunTest1()
        {
            // 15 seconds per tick, so each step of the sequence lasts 30 seconds.
            _mainTimer.Interval = new TimeSpan(0,0,0,15);
            // Calling a run again, or calling a second run, without StopTest in between makes
            // several handlers fire on the one timer at the last interval set.
            _mainTimer.Tick += MainTimerTick1;
            _mainTimer.Start();
        }

        //-----------------------------------------------------
        //--Change workspace while not setting control values
        //-----------------------------------------------------
        private void MainTimerTick1(Object sender, EventArgs e)
        {
            // Starting from testNum 1 and oddTick false: ticks 1 and 2 run step 1, ticks 3 and 4
            // run step 2, and ticks 5 and 6 run step 3. After tick 6, testNum reaches 4 and is
            // reset to 0, so ticks 7 and 8 do nothing and tick 9 starts step 1 again.
            oddTick = !oddTick;

            switch(testNum) 
            {
                case 1:
                    // Cameras are switched off on both ticks of step 1; step 3 switches them back
                    // on.
                    _mWnd.MediaCtrl.PlayAllCameras = false;
                    Test1();
                    break;
                    
                case 2:
                    _mWnd.MediaCtrl.OnSnapsDelete(false);
                    Test2();
                    break;
                
                case 3:
                    Test3();
                    break;

                default:
                    break;
            }

            //--+1
            if(!oddTick) 
            {
                // testNum moves only after the even tick, so every step runs once with oddTick
                // true and once with it false.
                testNum++;
            }
            
            //--OverReset
            if(testNum > 3)
            {
                // Resetting to 0 rather than 1 gives one idle step through the default branch.
                testNum = 0;
            }
            
        }

        //-----------------------------------------------------
        private void Test1()
        {
            // The odd tick loads a workspace, and the even tick toggles video playback.
            if(oddTick) _mWnd.IOExt.ReadWorkspace(@"..\TestData\Test1\xxxxxx.vmwsp");
            else _mWnd.MediaCtrl.PlayAllVideos = !_mWnd.MediaCtrl.PlayAllVideos;
        }

        //-----------------------------------------------------
        private void Test2()
        {
            _mWnd.IOExt.ReadWorkspace(@"..\TestData\Test1\xxx.vmwsp");
        }

        //-----------------------------------------------------
        private void Test3()
        {
            if(oddTick) _mWnd.IOExt.ReadWorkspace(@"..\TestData\Test1\Clone of Garvovel.vmwsp");
            else _mWnd.MediaCtrl.PlayAllCameras = true;
        }

        //-----------------------------------------------------
        //--Run
        //-----------------------------------------------------
        public void RunTest2()
        {
            // With 5-second ticks, one tick deletes the IP cameras and reloads the workspace and
            // the next starts all cameras, so a full cycle takes 10 seconds.
            _mainTimer.Interval = new TimeSpan(0,0,0,5);
            _mainTimer.Tick += MainTimerTick2;
            _mainTimer.Start();
        }

        //-----------------------------------------------------
        private void MainTimerTick2(Object sender, EventArgs e)
        {
            oddTick = !oddTick;
            if(oddTick) 
            {
                _mWnd.MediaCtrl.OnIPCamerasDelete();
                _mWnd.IOExt.ReadWorkspace(@"..\TestData\Test1\Clone of Garvovel.vmwsp");
            }
            else _mWnd.MediaCtrl.PlayAllCameras = true;
        }
        
        //-----------------------------------------------------
        //--Run
        //-----------------------------------------------------
        public void RunTest3()
        {
            // With 8-second ticks, videos are deleted and a workspace is reloaded, then all videos
            // are played on the following tick.
            _mainTimer.Interval = new TimeSpan(0,0,0,8);
            _mainTimer.Tick += MainTimerTick3;
            _mainTimer.Start();
        }

        //-----------------------------------------------------
        private void MainTimerTick3(Object sender, EventArgs e)
        {
            oddTick = !oddTick;
            if(oddTick) 
            {
                _mWnd.MediaCtrl.OnVideosDelete();
                _mWnd.IOExt.ReadWorkspace(@"C:\Users\test.user\Desktop\SingleVideoTest.vmwsp");
            }
            else _mWnd.MediaCtrl.PlayAllVideos = true;
        }
        
        //-----------------------------------------------------
        //--Run
        //-----------------------------------------------------
        public void RunTest4()
        {
            // With 10-second ticks, video playback is stopped before the workspace reload and
            // started again on the next tick.
            _mainTimer.Interval = new TimeSpan(0,0,0,10);
            _mainTimer.Tick += MainTimerTick4;
            _mainTimer.Start();
        }

        //-----------------------------------------------------
        private void MainTimerTick4(Object sender, EventArgs e)
        {
            oddTick = !oddTick;
            if(oddTick) 
            {
                _mWnd.MediaCtrl.PlayAllVideos = false;
                _mWnd.IOExt.ReadWorkspace(@"..\TestData\Test1\xx.vmwsp");
            }
            else _mWnd.MediaCtrl.PlayAllVideos = true;
        }
        
        //-----------------------------
        //--Stop
        //-----------------------------
        public void StopTest()
        {
            if(_mainTimer == null) return;
            
            // The Tick handlers are removed too, so a later run does not add to them.
            _mainTimer.Stop();
            // Removing a handler that was never added has no effect, so all four are removed
            // whichever run is active. Each removal takes off only one subscription.
            _mainTimer.Tick -= MainTimerTick1;
            _mainTimer.Tick -= MainTimerTick2;
            _mainTimer.Tick -= MainTimerTick3;
            _mainTimer.Tick -= MainTimerTick4;
        }

    }
}
