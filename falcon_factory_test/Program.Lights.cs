/*
 * Runs the two factory bench tests that cycle the LEDs and print ambient light readings. Each test
 * loops about once a second for up to 600 passes, which is roughly ten minutes. Pressing X sets
 * the loop counter to its limit, so the current pass finishes and the loop then ends.
 */
using System;
using System.Threading;

namespace rendara
{
    // the rest of MainClass: the LED (6) and ambient light (7) tests of the menu
    partial class MainClass
    {
        public static void TestLEDs()
        {
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " LED testing - press X to stop at any time...");
            InitLEDs();
            eLEDColors color = eLEDColors.GreenSolid;
            // Each pass first sends the current colour, then waits a second, then checks the
            // keyboard, and only then moves to the next colour, so a stop request still completes
            // the colour step of that pass.
            for (int i = 0; i < 600; i++)
            {
                cHardwareAPI.sLEDControl ledControl = CreateLEDControl(color);
                // All five LEDs get the same control entry, so the whole row shows one colour at a
                // time.
                cHardwareAPI.init_led_control(new cHardwareAPI.sLEDControl[] { ledControl, ledControl, ledControl, ledControl, ledControl });
                Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " LEDs set to: " + color.ToString());
                Thread.Sleep(1000);
                if (Console.KeyAvailable == true)
                {
                    // ReadKey consumes any key that was waiting, so a key other than X is
                    // swallowed and the test carries on.
                    if (Console.ReadKey().Key == ConsoleKey.X)
                        i = 600;
                }
                // Steps to the next enum value and wraps from WhiteFlashing back to GreenSolid, so
                // the colours from GreenSolid through WhiteFlashing repeat in their declared
                // order.
                color = (color == eLEDColors.WhiteFlashing) ? eLEDColors.GreenSolid : color + 1;
            }
            // Whether the loop ran out or was stopped with X, all five LEDs are switched off here.
            cHardwareAPI.sLEDControl ledOff = CreateLEDControl(eLEDColors.Off);
            cHardwareAPI.init_led_control(new cHardwareAPI.sLEDControl[] { ledOff, ledOff, ledOff, ledOff, ledOff });
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " LED test: COMPLETE");
        }

        public static void TestAmbientLight()
        {
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Taking ambient light readings - press X to stop at any time...");
            // The handle is kept in the shared _fdPower field; the readings below come from
            // GetVoltages, which does not take it.
            _fdPower = cHardwareAPI.init_power_manager();
            for (int i = 0; i < 600; i++)
            {
                Console.WriteLine("Ambient light: " + cHardwareAPI.GetVoltages().Ambient.ToString());
                Thread.Sleep(1000);
                if (Console.KeyAvailable == true)
                {
                    if (Console.ReadKey().Key == ConsoleKey.X)
                        i = 600;
                }
            }
            Console.WriteLine(DateTime.UtcNow.ToString("dd MMM yyyy HH:mm:ss.ffff") + " Ambient light test: COMPLETE");
        }
    }
}
