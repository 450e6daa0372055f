/*
 * Maps text commands onto one shared BLE wrapper and turns every outcome into an int code, where 0
 * means success. The constructor fills a name-to-handler table that execute looks up.
 * execute_batch adds multi-step sequences (scan then list, key then list, key then scan, wait and
 * pair) built from the same handlers, each stopping at the first nonzero code. Wrapper exceptions
 * become their HResult, except in start_scan, which maps them to a scanner-not-started code.
 * Because the wrapper lives as long as the object, scanner state and keys set by one call carry
 * into later calls.
 */
using SelriLio;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalteRo
{
    class BLEOperations
    {
        /// <summary>
        /// Every handler calls into this one instance, so a set_api_key call affects every later
        /// call made through it.
        /// </summary>
        BLEWrapper _wrapper = new BLEWrapper(api_key_t.API_EVRODEX);
        /// <summary>
        /// Each handler takes one string and returns 0 on success or an error code; lookups use the
        /// default case-sensitive string comparer.
        /// </summary>
        Dictionary<string, Func<string, int>> _function_table = new Dictionary<string, Func<string, int>>();
        public BLEOperations()
        {
            // Dictionary.Add throws on a repeated name, so each command appears once. list_scan
            // and the batch forms are not registered here, so execute cannot reach them.
            _function_table.Add("start_scan", start_scan);
            _function_table.Add("stop_scan", stop_scan);
            _function_table.Add("list_paired", list_paired);
            _function_table.Add("list_scanned", list_scanned);
            _function_table.Add("pair", pair);
            _function_table.Add("remove_device", remove_device);
            _function_table.Add("reset", reset);
            _function_table.Add("set_api_key", set_api_key);
            _function_table.Add("info", info);
            
        }
        /// <summary>
        /// The stop result is discarded, so a failed stop goes unreported.
        /// </summary>
        public void on_close()
        {
            stop_scan("");
        }
        /// <summary>
        /// An unknown name returns the not-recognized code without touching the wrapper. The
        /// argument is passed through unchanged, and handlers that ignore it accept anything.
        /// </summary>
        public int execute(string operation, string argument)
        {
            if(_function_table.ContainsKey(operation))
            {
                return _function_table[operation](argument);
            }
            return (int)BLEOpRetTypes.OPERATION_NOT_RECOGNIZED;
        }

        /// <summary>
        /// Only argument counts of 1, 2 and 4 are accepted; any other count, or four arguments not
        /// starting with pair or with a timeout that is not a number, returns 1.
        /// </summary>
        public int execute_batch(string[] arguments)
        {
            if(arguments.Length==1)
            {
                return execute(arguments[0], ""); 
            }
            if (arguments.Length == 2)
            {
                // list_scan is reachable only here, taking a wait in seconds; a wait that is not a
                // number returns 1.
                if(arguments[0]== "list_scan")
                {
                    return int.TryParse(arguments[1], out int wait_sec) ? list_scan_batch(wait_sec) : (int)BLEOpRetTypes.OPERATION_NOT_RECOGNIZED;
                }
                if (arguments[0] == "list_paired")
                {
                    // The second argument here is an api key, which is set before listing.
                    return list_paired_batch(arguments[1]);
                }
                // Other two-argument forms use the single-command table, so "pair X" calls pair
                // with "X".
                return execute(arguments[0], arguments[1]);
            }
            // For example "pair X K 10" sets key K, then waits up to 10 seconds for X to appear in
            // pairing.
            if(arguments.Length==4 && arguments[0]=="pair" && int.TryParse(arguments[3], out int timeout))
            {
                return pair_batch(arguments[1], arguments[2], timeout);
            }
            return (int)BLEOpRetTypes.OPERATION_NOT_RECOGNIZED;
        }

        /// <summary>
        /// Returns the first nonzero code from the steps. Only the success path reaches stop_scan,
        /// so a timeout or a failed pair leaves the scanner running.
        /// </summary>
        int pair_batch(string device, string api_key, int timeout)
        {
            int err = set_api_key(api_key);
            if(err!=0)
            {
                return err;
            }
            err = start_scan("");
            if (err != 0)
            {
                return err;
            }
            bool waiting = false;
            // Polls once a second; timeout counts whole seconds, and the device is checked on the
            // last poll too, so a timeout of 1 gives up after one sleep and one check.
            while (!waiting)
            {
                System.Threading.Thread.Sleep(1000);
                // A timeout of zero or less never equals 0 after this decrement, so the loop then
                // waits until the device appears.
                timeout--;
                if(timeout==0 && !_wrapper.isDeviceInPairing(device))
                {
                    return (int)BLEOpRetTypes.TIMEOUT_ERR;
                }
                if (_wrapper.isDeviceInPairing(device))
                {
                    waiting = true;
                    System.Threading.Thread.Sleep(500);
                }
            }
            err =  pair(device);
            if (err != 0)
            {
                return err;
            }
            err = stop_scan("");
            if (err != 0)
            {
                return err;
            }
            return 0;
        }

        /// <summary>
        /// A wait of 5 sleeps 5000 ms before listing. A negative wait makes Thread.Sleep throw, and
        /// nothing here catches it.
        /// </summary>
        int list_scan_batch(int wait_sec)
        {
            int err = start_scan("");
            if (err != 0)
            {
                return err;
            }
            System.Threading.Thread.Sleep(wait_sec * 1000);
            err = list_scanned("");
            if (err != 0)
            {
                return err;
            }
            err = stop_scan("");
            if (err != 0)
            {
                return err;
            }
            return 0;
        }

        int list_paired_batch(string api_key)
        {
            int err = set_api_key(api_key);
            if (err != 0)
            {
                return err;
            }
            err = list_paired("");
            return err;
        }

        /// <summary>
        /// A false isScannerStarted check and an exception both map to the same code, so the caller
        /// cannot tell the two apart.
        /// </summary>
        int start_scan(string arg)
        {
            try
            {
                _wrapper.startScanner();
                if(!_wrapper.isScannerStarted())
                {
                    return (int)BLEOpRetTypes.BLE_SCANNER_NOT_STARTED;
                }
                return 0;
            }
            catch(Exception)
            {
                return (int)BLEOpRetTypes.BLE_SCANNER_NOT_STARTED;
            }
        }

        int stop_scan(string arg)
        {
            try
            {
                _wrapper.stopScanner();
                return 0;
            }
            catch (Exception e)
            {
                return e.HResult;
            }
        }
        
        /// <summary>
        /// Prints the count first and then one id per line; two devices give "2" and two id lines.
        /// On failure nothing is printed.
        /// </summary>
        int list_paired(string arg)
        {
            string[] list;
            try
            {
                list = _wrapper.getPairedDevices();
            }
            catch (Exception e)
            {
                return e.HResult;
            }
            Console.Out.WriteLine(list.Length);
            foreach(string id in list)
            {
                Console.Out.WriteLine(id);
            }
            return 0;
        }

        /// <summary>
        /// Uses the same output format as list_paired, a count followed by the ids.
        /// </summary>
        int list_scanned(string arg)
        { 
            List<string> list;
            try
            {
                list = _wrapper.getScannedDevices();
            }
            catch (Exception e)
            {
                return e.HResult;
            }
            Console.Out.WriteLine(list.Count);
            foreach (string id in list)
            {
                Console.Out.WriteLine(id);
            }
            return 0;
        }

        /// <summary>
        /// The wrapper's result is cast to int and returned as is; the batch code treats only 0 as
        /// success.
        /// </summary>
        int pair(string arg)
        {
            try
            {
                return (int)_wrapper.pairDevice(arg);
            }
            catch (Exception e)
            {
                return e.HResult;
            }
        }

        int remove_device(string arg)
        {
            try
            {
                return (int)_wrapper.removePairedDevice(arg);
            }
            catch (Exception e)
            {
                return e.HResult;
            }
        }

        int reset(string arg)
        {
            try
            {
                return (int)_wrapper.resetPairedList();
            }
            catch (Exception e)
            {
                return e.HResult;
            }
        }
        int set_api_key(string arg)
        {
            try
            {
                return (int)_wrapper.set_api_key(arg);
            }
            catch (Exception e)
            {
                return e.HResult;
            }
        }

        /// <summary>
        /// Prints only the registered table names, not list_scan or the batch forms.
        /// </summary>
        int info(string arg)
        {
            foreach(string s in _function_table.Keys)
            {
                Console.Out.WriteLine(s);
            }
            return 0;
        }
    }
}
