/*
 * Connects the ATM program to a native message-server library called through P/Invoke. A one-shot
 * timer polls the library for incoming messages, and each query is dispatched by its command name.
 * A query is either answered inside the poll handler or raised as a static event; the subscriber
 * then answers later through SendResponse or one of its wrappers, which clear the message and
 * re-arm the timer. Unsolicited signals and responses are built from parameter dictionaries by
 * SetParams and sent while holding the shared Locker object. Status answers and the
 * ErrorStatusChanged signal are filled from the shared state in GData.
 */
using System;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Text;
using System.Timers;
using System.Globalization;
using T_S;

namespace CYSAREX
{
    /// <summary>
    /// Owns the poll timer and the lock. The events are static, so a handler attached through any
    /// instance fires for messages polled by every instance.
    /// </summary>
    public class LCLayer
    {
        #region ENUMS

        /// <summary>
        /// State codes sent as state_code in status answers through a cast to int. STARTWORK moves
        /// after_reinit to atm_on_turn_off. SetParams also accepts a boxed value of this enum and
        /// sends it as a 32-bit integer.
        /// </summary>
        public enum AtmStateCode : int
        {
            offline = -1,
            start = 0,
            starting = 1,
            atm_on_turn_off = 2,
            turn_opening = 3,
            turn_closing = -3,
            turn_on_waiting = 4,
            dev_activation = 5,
            dev_deactivation = -5,
            active_wait_for_payment = 6,
            active_payment = 7,
            active_cancel = -7,
            active_payment_no_cancel = 9,
            active_payment_complete = 10,
            turn_off_operation1 = 18,
            turn_off_operation2 = 20,
            error = 101,
            reinit = 110,
            after_reinit = 102,
        };
        /// <summary>
        /// Error code passed first when a response is created. In the poll handler, err_unkn_phase
        /// answers unsupported and unknown commands, err_oper_not_supp answers an empty or
        /// malformed vehicle_uuid, and err_unknown answers a bad reinitialization timestamp or a
        /// report query with no subscriber.
        /// </summary>
        public enum AtmAdapterError : int
        {
#pragma warning disable 1591,1587
/// <summary>
/// Ошибочная команда сервера
/// </summary>
err_command_not_supp=-10,
/// <summary>
/// Ошибочная операция
/// </summary>
err_oper_not_supp=-3,
/// <summary>
/// Операция недоступна в текущей фазе
/// </summary>
err_unkn_phase=-2,
/// <summary>
/// Неизвестная ошибка
/// </summary>
err_unknown=-1,
err_no_error= 0,
///<summary>
///Инернетрый ответ от сервера
/// </summary>
err_no_response=1,
/// <summary>
///Таймаут ответа от TCP сервера
/// </summary>
err_no_response_timeout=2,
/// <summary>
///Ошибка протокола TCP
/// </summary>
err_no_response_protocol_error=3,
/// <summary>
///TCP connection error
/// </summary>
err_no_response_connection_error=4,
#pragma warning restore 1591,1587
        };
        /// <summary>
        /// Kind of incoming message as returned by las_msgin_type. The poll handler acts on
        /// la_msg_type_query, la_msg_type_status_connected and la_msg_type_status_disconnected; for
        /// every other kind it only re-arms the timer.
        /// </summary>
        public enum LaMsgType: int
        {
	        la_msg_type_query = 1,
	        la_msg_type_response = 2,
	        la_msg_type_signal = 3,
	        la_msg_type_status_info = 4,
            la_msg_type_status_connected = 5,
	        la_msg_type_status_disconnected = 6,

	        la_msg_type_null = 0,
	        la_msg_type_keep_alive = 128,
	        la_msg_type_ack_response = 129,
	        la_msg_type_service_query	= 130,
	        la_msg_type_service_response = 131,
	        la_msg_type_service_signal = 132
        };
        /// <summary>
        /// Result of las_start and las_msgin_get_next. Any value other than las_no_error counts as
        /// failure in Start and as "no message taken" in the poll handler.
        /// </summary>
        public enum LasErrorCode
        {
            las_no_error = 0,
            las_error_generic = 1,
        };
        #endregion

        /// <summary>
        /// Names the fields of a device-info answer. SendGetDeviceInfoAnswer builds the same
        /// parameter names directly in a dictionary rather than from an instance of this class.
        /// </summary>
        public class DeviceInfoData
        {
            public String dt;
            public String device_manufacturer;
            public String device_type;
            public String device_serial;
            public int mop_cash_supported;
            public int mop_bank_card_supported;
            public int ext_cmd_display_custom_message_supported;
            public int ext_cmd_cleanup_retractor_counter_required;
            public int ext_cmd_print_x_report;
            public String[] shelf_array;
        }
        /// <summary>
        /// Payload of the GETSTATUS answer and the ErrorStatusChanged signal, filled by
        /// GetStatusStruct. The four error_array fields are parallel arrays of equal length, and so
        /// are payment_uuid_array and payment_status_array; empty arrays mean no error and no
        /// current transaction.
        /// </summary>
        public class StatusData
        {
            public String dt;
            public int state_code;
            public String state_text;
            public int payment_ready;
            public int[] error_array_severity;
            public String[] error_array_shelf;
            public int[] error_array_code;
            public String[] error_array_text;
            public String turn_uuid;
            public String vehicle_uuid;
            public String[] payment_uuid_array;
            public int[] payment_status_array;
        }
        /// <summary>
        /// Payload of the OpeningTurnFinished signal. SetParams sends an array value as one array
        /// item per element under the field's key, so an empty array adds no items and a null value
        /// is skipped altogether.
        /// </summary>
        public class OpenTurnFinishedData
        {
            public int status;
            public int action_cause;
            public String opening_started_dt;
            public String opening_finished_dt;
            public String turn_uuid;
            public Int64[] money;
            public int[] turn_index;
            public Int64[] cash;
            public Int64[] noncash;
            public Int64[] return_cash;
            public Int64[] return_noncash;
            public String[] kkt_serial;
            public String[] fn_serial;
            public String[] ext;
            public int[] report_receipt_number;
        }
        /// <summary>
        /// Answer to GETLASTOPENINGTURNREPORT, sent through SendLastOpeningTurnReport. Unlike
        /// LastClosingTurnReportData it has no constructor that fills defaults, so array fields the
        /// caller leaves unset stay null.
        /// </summary>
        public class LastOpeningTurnReportData
        {
            public int completed;
            public int status;
            public int action_cause;
            public String opening_started_dt;
            public String opening_finished_dt;
            public String turn_uuid;
            public Int64[] money;
            public int[] turn_index;
            public Int64[] cash;
            public Int64[] noncash;
            public Int64[] return_cash;
            public Int64[] return_noncash;
            public String[] kkt_serial;
            public String[] fn_serial;
            public String[] ext;
            public int[] report_receipt_number;
        }
        /// <summary>
        /// Payload of the ClosingTurnFinished signal. It carries the same per-device arrays as the
        /// opening payload plus the first and last sale receipt numbers.
        /// </summary>
        public class ClosingTurnFinishedData
        {
            public int status;
            public int action_cause;
            public String closing_started_dt;
            public String closing_finished_dt;
            public String turn_uuid;
            public Int64[] money;
            public int[] turn_index;
            public Int64[] cash;
            public Int64[] noncash;
            public Int64[] return_cash;
            public Int64[] return_noncash;
            public String[] kkt_serial;
            public String[] fn_serial;
            public String[] ext;
            public int[] report_receipt_number;
            public int[] first_sale_receipt_number;
            public int[] last_sale_receipt_number;
        }
        /// <summary>
        /// Answer to GETLASTCLOSINGTURNREPORT, sent through SendLastClosingTurnReport. Its
        /// constructor yields an object that can be sent without further setup.
        /// </summary>
        public class LastClosingTurnReportData
        {
            public int completed;
            public int status;
            public int action_cause;
            public String opening_started_dt;
            public String opening_finished_dt;
            public String turn_uuid;
            public Int64[] money;
            public int[] turn_index;
            public Int64[] cash;
            public Int64[] noncash;
            public Int64[] return_cash;
            public Int64[] return_noncash;
            public String[] kkt_serial;
            public String[] fn_serial;
            public String[] ext;
            public int[] report_receipt_number;
            public int[] first_sale_receipt_number;
            public int[] last_sale_receipt_number;
            /// <summary>
            /// Sets completed to 1, both timestamps to the current time, and every array to empty
            /// rather than null. A handler with nothing to report can therefore send a fresh
            /// instance, and SetParams adds no array items for it.
            /// </summary>
            public LastClosingTurnReportData()
            {
                completed = 1;
                action_cause = 0;
                status = 0;
                opening_started_dt = opening_finished_dt = Helper.GetISOTime(DateTime.Now);
                turn_uuid = "";
                money = new Int64[0];
                turn_index = new int[0];
                report_receipt_number = new int[0];
                cash = new Int64[0];
                noncash = new Int64[0];
                return_cash = new Int64[0];
                return_noncash = new Int64[0];
                kkt_serial = new string[0];
                fn_serial = new string[0];
                ext = new string[0];
                first_sale_receipt_number = new int[0];
                last_sale_receipt_number = new int[0];
            }
        }
        /// <summary>
        /// для приёма
        /// </summary>
        public class StartActivationRequestData
        {
            /// <summary>
            /// GetParams fills each Int32 and String field of this class by reading the incoming
            /// parameter with exactly the field's name. Renaming a field therefore changes which
            /// parameter is read.
            /// </summary>
            public String vehicle_uuid;
            public int vehicle_class;
            public int tariff;
            public String tariff_description;
            public String tariff_mod_description;
            public String tariff_table_version;
            public String tariff_mod_table_version;
        }
        /// <summary>
        /// для отправки LCLayer.SendStartActivationAnswer
        /// </summary>
        public class StartActivationResponseData
        {
            public String dt;
            public String transaction_uuid;
            public String vehicle_uuid;
            public int vehicle_class;
            public int tariff;

            /// <summary>
            /// Copies the time, ids, class and tariff from a transaction. With a null transaction
            /// every field keeps its default: null strings and zero ints.
            /// </summary>
            public StartActivationResponseData(GTransaction t)
            {
                if (t == null) return;
                dt = t.dt;
                transaction_uuid = t.UUID;
                vehicle_uuid = t.VehicleUUID;
                vehicle_class = t.Class;
                tariff = t.Tariff;
            }
            public StartActivationResponseData() { }
        }
        /// <summary>
        /// для отправки LCLayer.ActivationFinished
        /// </summary>
        public class ActivationFinishedData
        {
            /// <summary>
            /// status is not taken from the transaction by either constructor; the caller sets it
            /// before ActivationFinished sends the object.
            /// </summary>
            public int status;
            public String dt;
            public String transaction_uuid;
            public String vehicle_uuid;
            public int vehicle_class;
            public int tariff;
            
            public ActivationFinishedData(GTransaction t)
            {
                if (t == null) return;
                dt = t.dt;
                transaction_uuid = t.UUID;
                vehicle_uuid = t.VehicleUUID;
                vehicle_class = t.Class;
                tariff = t.Tariff;
            }
            public ActivationFinishedData() { }

            
        }
        /// <summary>
        /// для расширенного ActivationFinished
        /// </summary> 
        public class ActivationFinishedDataEx : ActivationFinishedData
        {
            /// <summary>
            /// Not copied by the conversion constructor, so it stays null until set. A null value
            /// in the parameter dictionary is skipped by SetParams.
            /// </summary>
            public String turn_uuid;
            public ActivationFinishedDataEx() { }
            /// <summary>
            /// Copies every base field, status included, so an existing ActivationFinishedData can
            /// be reused with a turn_uuid added afterwards.
            /// </summary>
            public ActivationFinishedDataEx(ActivationFinishedData afd) 
            {
                this.status = afd.status;
                this.dt = afd.dt;
                this.transaction_uuid = afd.transaction_uuid;
                this.vehicle_uuid = afd.vehicle_uuid;
                this.vehicle_class = afd.vehicle_class;
                this.tariff = afd.tariff;
            }
        }
        /// <summary>
        /// для приёма
        /// </summary> 
        public class PaymentProgressData
        {
            /// <summary>
            /// Payload of the PaymentProgress signal. The PaymentProgress method also logs every
            /// one of its parameters.
            /// </summary>
            public int can_be_canceled;
            public String vehicle_uuid;
            public int mop_type;
            public int tariff;
            public int payment;
            public String message;
        }
        /// <summary>
        /// для приёма
        /// </summary> 
        public class PaymentCompleteData
        {
            /// <summary>
            /// Payload of the PaymentCompleted signal. DeactivationFinished can add these same
            /// fields after its own two parameters in a single message.
            /// </summary>
            public int status;
            public String dt;
            public String turn_uuid;
            public String vehicle_uuid;
            public String transaction_uuid;
            public int vehicle_class;
            public String auth_number;
            public int balance_before;
            public int balance_after;
            public String card_id;
            public int tariff;
            public int mop_observe_code;
            public int mop_type;
            public int receipt_number;
            public String rrn;
            public String terminal_id;
            public String kkt_serial;
            public String fn_serial;
            public String slip;
            public String tariff_description;
            public String tariff_mod_description;
            public String tariff_table_version;
            public String tariff_mod_table_version;
            public int cash_tendered;
            public int cash_change_due;
            public int cash_change_given;
            public String shelf;
        }

        

        #region DLL info
        /// <summary>
        /// Library used by every import below. The library is loaded on the first imported call
        /// made, which is las_init in the constructor.
        /// </summary>
        const String DllFile = @"C:\temp\lc_atm_server\lc_atm_server.3.0.0.dll";
        /// <summary>
        /// Settings file handed to las_init when an instance is constructed.
        /// </summary>
        const String CfgFile = @"C:\temp\lc_atm_server\cfg\server.ini";
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 las_init(String ini_file_name, String password);	    //170
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern LasErrorCode las_start(Int32 version_count, Int32[] version_array);		//172
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern void las_stop();		//173
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern int las_msgin_id();		//177
        /// <summary>
        /// Selects the next incoming message. The type, command and parameter getters called
        /// afterwards in the tick read the message it selected.
        /// </summary>
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern LasErrorCode las_msgin_get_next();	//178
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern LaMsgType las_msgin_type();		//179
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern int las_msgin_clear();
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr las_msgin_command();		//180
        /// <summary>
        /// error_text is passed as NUL-terminated UTF-8 bytes. SendResponse retries this call once
        /// after a 100 ms pause when it returns -1.
        /// </summary>
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern int las_msgout_create_new_response(AtmAdapterError error_code, Byte[] error_text);		//188
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern int las_msgout_create_new_signal(Int32 version, String command);	//191
        /// <summary>
        /// Sends the outgoing message currently being built. Every caller in this class treats a
        /// return of 0 as success.
        /// </summary>
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern int las_msgout_send(ref Int32 t);			//193
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int32 las_msgin_version();		//196
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern int las_msgout_set_param_i32(String param_name, int value);		//209
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern int las_msgout_set_param_i64(String param_name, Int64 value);		//210
        /// <summary>
        /// Every caller here passes the string as NUL-terminated UTF-8 bytes with max_size set to
        /// -1.
        /// </summary>
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern int las_msgout_set_param_utf8_string(String param_name, Byte[] str, int max_size);		//211
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern int las_msgout_add_array_item_utf8_string(String param_name, Byte[] str, int max_size);	//221
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern int las_msgout_add_array_item_i32(String param_name, int value);		//222
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern int las_msgout_add_array_item_i64(String param_name, Int64 value);		//223
        /// <summary>
        /// Returns a pointer to a NUL-terminated UTF-8 string, which PtrToStringUtf8 copies into a
        /// managed string.
        /// </summary>
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr las_msgin_get_param_utf8_string(String param_name, ref int size, ref int err);		//226
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern int las_msgin_get_param_i32(String param_name, ref int err);			//227
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern Int64 las_msgin_get_param_i64(String param_name, ref int err);		//228
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern IntPtr las_msgin_get_param_binary(String param_name, ref int size, ref int err);		//229
        [DllImport(DllFile, CallingConvention = CallingConvention.Cdecl)]
        public static extern int las_msgin_get_array_size(String param_name, ref int err);		//230
        #endregion

        #region lc_events
        /// <summary>
        /// Static events shared by all instances; the second argument depends on the event. It is
        /// the command text for OnLCCommand, the turn_uuid string for the two turn events, the
        /// parsed UTC DateTime for reinitialization, a filled StartActivationRequestData for
        /// activation, the vehicle_uuid string for deactivation and post-deactivation, and null for
        /// the rest.
        /// </summary>
        public static event LCEventHandler OnLCCommand;
        public static event LCEventHandler OnStartOpeningTurn;
        public static event LCEventHandler OnStartClosingTurn;
        /// <summary>
        /// Raised without any response being sent. The handler answers, for example through the
        /// public SendStartActivationAnswer, and that answer also restarts polling.
        /// </summary>
        public static event LCEventHandler OnStartActivation;
        public static event LCEventHandler OnStartDeactivation;
        public static event LCEventHandler OnStartPostDeactivation;       
        public static event LCEventHandler OnStartReinitialization;
        public static event LCEventHandler OnGetLastTransaction;
        public static event LCEventHandler OnGetLastOpeningTurnReport;
        public static event LCEventHandler OnGetLastClosingTurnReport;
        public static event LCEventHandler OnDisconnect;
        public static event LCEventHandler OnConnect;
        #endregion
        
        /// <summary>
        /// Timer period in milliseconds. Because the timer is one-shot and re-armed by hand, this
        /// is the gap between the end of one tick and the next, not a fixed rate.
        /// </summary>
        private double PollInterval = 20.0;
        /// <summary>
        /// One-shot timer re-armed either by the tick itself or by SendResponse. Polling is
        /// therefore paused while a query waits for an answer that will be sent later.
        /// </summary>
        private System.Timers.Timer PollTimer;
        /// <summary>
        /// Held while every signal and response is created, filled and sent, and for the whole of
        /// each poll tick. This keeps the parameters of one outgoing message from mixing with
        /// another's.
        /// </summary>
        private object Locker;
        /// <summary>
        /// Set true on a connected status message and false on a disconnected one, both inside the
        /// tick; read through Connected.
        /// </summary>
        private bool _Connected = false;
        private static NLog.Logger logger = NLog.LogManager.GetCurrentClassLogger();

        #region .ctor

        /// <summary>
        /// Creates the timer without starting it and initialises the library with the settings
        /// file; polling begins only when Start is called.
        /// </summary>
        public LCLayer()
        {
            //init poll timer. period = 20 mls
            PollTimer = new System.Timers.Timer(PollInterval);
            // With AutoReset off the timer fires once per Start. Ticks cannot overlap, and the
            // handler can hold polling until a query has been answered.
            PollTimer.AutoReset = false;
            PollTimer.Elapsed += new System.Timers.ElapsedEventHandler(PollTimer_Tick);
            //object Locker
            Locker = new object();
            //load *.dll
            las_init(CfgFile, "password - not - required");
        }
        #endregion

        /// <summary>
        /// проверяет подключен ли сервер к LC
        /// </summary>
        public bool Connected
        {
            get
            {
                return _Connected;
            }
        }

        #region ~dtor
        /// <summary>
        /// Runs on the finalizer thread and calls Stop, halting both the timer and the library
        /// server.
        /// </summary>
        ~LCLayer()
        {
            Stop();
        }
        #endregion
        #region медоты для внешних классов

        /// <summary>
        /// Запускает сервер
        /// </summary>
        /// <returns></returns>
        public bool Start()
        {
            //стартуем сервер
            int[] versions = new int[] { GData.Version };
            // Offers exactly one protocol version, GData.Version, which is the same version
            // stamped on every outgoing signal by CreateNewSignal.
            LasErrorCode res = las_start(1, versions);
            //запускакем таймер
            if ((res == LasErrorCode.las_no_error) && (!PollTimer.Enabled)) PollTimer.Start();
            return (res == LasErrorCode.las_no_error);
        }
        /// <summary>
        /// Останавливает сервер
        /// </summary>
        public void Stop()
        {
            // The timer is stopped first so that no new tick is scheduled to call into the library
            // after las_stop.
            PollTimer.Stop();
            las_stop();
        }


        #endregion
        #region внутренн методы
        /// <summary>
        /// частный метод для построения ответа на сообщения
        /// </summary>
        /// <param name="o"></param>
        private void GetParams(Object o)
        {
            // These size and error outputs are shared by every read in the loop and are
            // overwritten on each call.
            int utf8_size = 0;
            int getParamErrCode = 0;

            // Reflects over the object's public fields and, for each Int32, Int64 or String field,
            // reads the incoming parameter of the same name and stores it. Array fields and other
            // types are only logged and keep their previous values. For example,
            // StartActivationRequestData.vehicle_class is read with
            // las_msgin_get_param_i32("vehicle_class").
            Type t = o.GetType();
            FieldInfo[] fi = t.GetFields();
            for (int i = 0; i < fi.Length; i++)
            {
                string name = fi[i].Name;
                Type t_field = fi[i].FieldType;
                if (t_field == typeof(Int32))
                {
                    int val = las_msgin_get_param_i32(name, ref getParamErrCode);
                    fi[i].SetValue(o, val);
                }
                else if (t_field == typeof(Int64))
                {
                    Int64 val = las_msgin_get_param_i64(name, ref getParamErrCode);
                    fi[i].SetValue(o, val);
                }
                else if (t_field == typeof(String))
                {
                    // An IntPtr.Zero result becomes a null field through PtrToStringUtf8.
                    IntPtr ptr = las_msgin_get_param_utf8_string(name, ref utf8_size, ref getParamErrCode);
                    string val = PtrToStringUtf8(ptr);
                    fi[i].SetValue(o, val);
                }
                else
                {
                    logger.Warn("GetParams. Unsupported type: " + t_field.ToString());
                }
            }
        }
        /// <summary>
        /// Reads a NUL-terminated UTF-8 string returned by the library; IntPtr.Zero gives null.
        /// </summary>
        private static string PtrToStringUtf8(IntPtr ptr)
        {
            if (ptr == IntPtr.Zero) return null;
            // Counts bytes up to the first zero byte, then copies exactly that many, so the
            // terminator is left out of the result. For example, the bytes 'O', 'k', 0 give len 2
            // and the string "Ok".
            int len = 0;
            while (Marshal.ReadByte(ptr, len) != 0) len++;
            byte[] bytes = new byte[len];
            Marshal.Copy(ptr, bytes, 0, len);
            // Decoding is UTF-8, so a multi-byte character counts as several bytes in len but as
            // one character in the result.
            return Encoding.UTF8.GetString(bytes);
        }
        /// <summary>
        /// частный метод для построения ответа на сообщения
        /// </summary>
        /// <param name="Params"></param>
        private void SetParams(Dictionary<String, Object> Params)
        {
            // A null dictionary adds nothing. This is how responses without parameters, such as a
            // plain "Ok", are sent.
            if (Params != null)
            {
                foreach (KeyValuePair<String, Object> pair in Params)
                {
                    // A null value is skipped, so that parameter is absent from the message rather
                    // than sent empty.
                    if (pair.Value == null)
                    {
                        continue;//явно кидает ислкючения иначе
                    }
                    // Dispatch compares the exact runtime type. A value of any other type, such as
                    // short, uint or a different enum, falls through to the warning and is not
                    // sent.
                    Type t = pair.Value.GetType();
                    // A boxed AtmStateCode unboxes to int because the enum's underlying type is
                    // int, so state codes go out as 32-bit values.
                    if ((t == typeof(int)) || (t == typeof(AtmStateCode)))
                    {
                        int field_value = (int)pair.Value;
                        las_msgout_set_param_i32(pair.Key, field_value);
                    }
                    else if (t == typeof(String))
                    {
                        string tmp = pair.Value == null ? "" : pair.Value.ToString();
                        // Strings are sent as NUL-terminated UTF-8 bytes, with -1 passed as max_size.
                        las_msgout_set_param_utf8_string(pair.Key, Encoding.UTF8.GetBytes(tmp + "\0"), -1);
                    }
                    else if (t == typeof(string[]))
                    {
                        // Each array is sent as one added item per element under the same key, in
                        // array order; an empty array adds no items for that key.
                        string[] sa = (string[])pair.Value;
                        foreach (string item in sa)
                            las_msgout_add_array_item_utf8_string(pair.Key, Encoding.UTF8.GetBytes(item + "\0"), -1);
                    }
                    else if (t == typeof(int[]))
                    {
                        int[] sa = (int[])pair.Value;
                        foreach (int item in sa)
                            las_msgout_add_array_item_i32(pair.Key, item);
                    }
                    else if (t == typeof(Int64[]))
                    {
                        Int64[] sa = (Int64[])pair.Value;
                        foreach (Int64 item in sa)
                            las_msgout_add_array_item_i64(pair.Key, item);
                    }
                    else if (t == typeof(Int64))
                    {
                        Int64 field_value = (Int64)pair.Value;
                        las_msgout_set_param_i64(pair.Key, field_value);
                    }
                    else
                    {
                        logger.Warn("GetParams. Unsupported type: " + t.ToString());
                    }
                }
            }
        }
        /// <summary>
        /// Starts a new outgoing signal with the given command name and GData.Version. Callers then
        /// set parameters and call SendSignal, all while holding Locker.
        /// </summary>
        public void CreateNewSignal(String command)
        {
            las_msgout_create_new_signal(GData.Version, command);
        }

        #endregion
        #region отправка сообщений
        /// <summary>
        /// Sends the signal under construction and returns the library's code unchanged; every
        /// caller maps 0 to true.
        /// </summary>
        public int SendSignal()
        {
            int pid = 0;
            int errCode = las_msgout_send(ref pid);
            return errCode;
        }

        /// <summary>
        /// Takes the status snapshot before acquiring the lock, then sends it as the
        /// ErrorStatusChanged signal with the same fields as a GETSTATUS answer.
        /// </summary>
        public bool ErrorStatusChanged()
        {
            StatusData sd = GetStatusStruct();
            int res = 0;
            lock (Locker)
            {
                CreateNewSignal("ErrorStatusChanged");
                Dictionary<String, Object> Params = Helper.GetDic(sd);
                SetParams(Params);
                res = SendSignal();
                Helper.Trace1(logger, "LCLayer Send signal ErrorStatusChanged");
            }
            return (res == 0);
        }

        /// <summary>
        /// Sends the PaymentCompleted signal and logs every parameter. Returns true only when the
        /// send returned 0.
        /// </summary>
        public bool PaymentComplete(PaymentCompleteData pcd)
        {
            int res = 0;
            lock (Locker)
            {
                CreateNewSignal("PaymentCompleted");
                Dictionary<String, Object> Params = Helper.GetDic(pcd);
                SetParams(Params);
                res = SendSignal();
                Helper.Trace1(logger, "LCLayer Send signal PaymentCompleted");
                Helper.TraceDic(Params, logger);
            }
            return (res == 0);
        }
        public bool PaymentProgress(PaymentProgressData ppd)
        {
            int res = 0;
            lock (Locker)
            {
                CreateNewSignal("PaymentProgress");
                Dictionary<String, Object> Params = Helper.GetDic(ppd);
                SetParams(Params);
                res = SendSignal();
                Helper.Trace1(logger, "LCLayer Send signal PaymentProgress");
                Helper.TraceDic(Params, logger);
            }
            return (res == 0);
        }
        /// <summary>
        /// Sends the ReinitializationFinished signal with status as its only parameter.
        /// </summary>
        public bool ReinitializationFinished(int status)
        {
            int res = 0;
            lock (Locker)
            {
                CreateNewSignal("ReinitializationFinished");
                Dictionary<String, Object> Params = new Dictionary<string, object>();
                Params.Add("status", status);
                SetParams(Params);
                res = SendSignal();
                Helper.Trace1(logger, "LCLayer Send signal ReinitializationFinished");
            }
            return (res == 0);
        }

        /// <summary>
        /// Sends the PostdeactivationFinished signal with status as its only parameter.
        /// </summary>
        public bool PostDeactivationFinished(int status)
        {
            int res = 0;
            lock (Locker)
            {
                CreateNewSignal("PostdeactivationFinished");
                Dictionary<String, Object> Params = new Dictionary<string, object>();
                Params.Add("status", status);
                SetParams(Params);
                res = SendSignal();
                Helper.Trace1(logger, "LCLayer Send signal PostdeactivationFinished");
            }
            return (res == 0);
        }

        /// <summary>
        /// Both SetParams calls add to the same outgoing signal. With pcd given, the message
        /// carries deactivation_status and deactivated_phase followed by every payment field;
        /// without it, only those two.
        /// </summary>
        public bool DeactivationFinished(int deactivation_status, int deactivated_phase, PaymentCompleteData pcd = null)
        {
            int res = 0;
            lock (Locker)
            {
                CreateNewSignal("DeactivationFinished");
                Dictionary<String, Object> Params = new Dictionary<string, object>();                
                Params.Add("deactivation_status",deactivation_status);
                Params.Add("deactivated_phase", deactivated_phase);
                SetParams(Params);
                if (pcd != null)
                {
                    Params = Helper.GetDic(pcd);
                    SetParams(Params);
                }
                res = SendSignal();
                Helper.Trace1(logger, "LCLayer Send signal DeactivationFinished (" + deactivation_status + ", " + deactivated_phase + ")");
            }
            return (res == 0);
        }

        /// <summary>
        /// Sends the ActivationFinished signal built from afd. The status field must already be set
        /// by the caller.
        /// </summary>
        public bool ActivationFinished(ActivationFinishedData afd)
        {
            int res = 0;
            lock (Locker)
            {
                CreateNewSignal("ActivationFinished");
                Dictionary<String, Object> Params = Helper.GetDic(afd);
                SetParams(Params);
                res = SendSignal();
                Helper.Trace1(logger, "LCLayer Send signal ActivationFinished");
               
            }
            return (res == 0);
        }

        /// <summary>
        /// Sends the ClosingTurnFinished signal from ctfd's fields and returns true when the send
        /// returned 0.
        /// </summary>
        public bool ClosingTurnFinished(ClosingTurnFinishedData ctfd)
        {
            int res = 0;
            lock (Locker)
            {
                CreateNewSignal("ClosingTurnFinished");
                Dictionary<String, Object> Params = Helper.GetDic(ctfd);
                SetParams(Params);
                res = SendSignal();
                Helper.Trace1(logger, "LCLayer Send signal ClosingTurnFinished");
            }
            return (res == 0);
        }

        /// <summary>
        /// Sends the OpeningTurnFinished signal from otfd's fields and returns true when the send
        /// returned 0.
        /// </summary>
        public bool OpeningTurnFinished(OpenTurnFinishedData otfd)
        {
            int res = 0;
            lock (Locker)
            {
                CreateNewSignal("OpeningTurnFinished");
                Dictionary<String, Object> Params = Helper.GetDic(otfd);
                SetParams(Params);
                res = SendSignal();
                Helper.Trace1(logger, "LCLayer Send signal OpeningTurnFinished");
            }
            return (res == 0);
        }

        /// <summary>
        /// Answers the query currently held by the library. It builds and sends the response under
        /// Locker, like the signals, so that a signal from another thread cannot interleave with it;
        /// inside a tick, which already holds Locker, the re-entrant lock lets it run. It clears the
        /// incoming message and re-arms the poll timer, so every query should get exactly one call
        /// to this method.
        /// </summary>
        public bool SendResponse(AtmAdapterError ErrorCode, String ErrorDesc, Dictionary<String, Object> Params = null)
        {
            int res = 0;

            lock (Locker)
            {
                // The error description is sent as NUL-terminated UTF-8 bytes.
                int cresp = las_msgout_create_new_response(ErrorCode, Encoding.UTF8.GetBytes(ErrorDesc + "\0"));
                Helper.Trace1(logger, "LCLayer las_msgout_create_new_response. Result =  " + cresp);
                // A result of -1 gets one more attempt after a 100 ms pause, still inside the
                // lock. The second result is only logged, and setting parameters and sending
                // follow in either case.
                if (cresp == -1)
                {
                    System.Threading.Thread.Sleep(100);
                    cresp = las_msgout_create_new_response(ErrorCode, Encoding.UTF8.GetBytes(ErrorDesc + "\0"));
                    Helper.Trace1(logger, "LCLayer las_msgout_create_new_response. Result =  " + cresp);
                }
                SetParams(Params);
                int pid = 0;
                res = las_msgout_send(ref pid);
            }
            // Logging, clearing the incoming message and restarting the timer run after the lock
            // is released. Start schedules the next tick one interval later, also when called from
            // a handler's thread.
            Helper.TraceDic(Params, logger);
            Helper.Trace1(logger, "LCLayer Send response " + ErrorCode + ". Result =  " + res);
            las_msgin_clear();
            PollTimer.Start();
            return (res == 0);
        }

        /// <summary>
        /// Wraps a last-opening-turn report as a response with the given error code and text; the
        /// answer restarts polling.
        /// </summary>
        public bool SendLastOpeningTurnReport(AtmAdapterError err, String err_txt, LastOpeningTurnReportData lotrd)
        {
            Dictionary<String, Object> Params = Helper.GetDic(lotrd);
            return SendResponse(err, err_txt, Params);
        }
        /// <summary>
        /// Wraps a last-closing-turn report as a response with the given error code and text; the
        /// answer restarts polling.
        /// </summary>
        public bool SendLastClosingTurnReport(AtmAdapterError err, String err_txt, LastClosingTurnReportData ltrd)
        {
            Dictionary<String, Object> Params = Helper.GetDic(ltrd);
            return SendResponse(err, err_txt, Params);
        }
        /// <summary>
        /// Public answer for STARTACTIVATION handlers. It sends sarespd's fields with the given
        /// error and, like every response, resumes polling; its send result is not returned.
        /// </summary>
        public void SendStartActivationAnswer(AtmAdapterError err, String errtext, StartActivationResponseData sarespd)
        {
            Dictionary<String, Object> Params = Helper.GetDic(sarespd);
            SendResponse(err, errtext, Params);
        }
        /// <summary>
        /// Answers a start-activation request in one step. It replaces GData.Transaction with a new
        /// transaction holding the tariff texts, a new random GUID as transaction id, and
        /// PaymentStat -2, the same value GetStatusStruct reports when no status is available. It
        /// then sends class, tariff, vehicle id and time back with err_no_error.
        /// </summary>
        private void SendStartActivationAnswer(StartActivationRequestData sareqstd)
        {
            StartActivationResponseData sarespd = new StartActivationResponseData();
            GData.Transaction = new GTransaction();
            // Each chained assignment stores one value in both the transaction and the response,
            // so both carry identical time, tariff, id, class and vehicle id.
            sarespd.dt = GData.Transaction.dt = Helper.GetISOTime(DateTime.Now);
            sarespd.tariff = GData.Transaction.Tariff = sareqstd.tariff;
            GData.Transaction.TariffDescription = sareqstd.tariff_description;
            GData.Transaction.TariffModDescription = sareqstd.tariff_mod_description;
            GData.Transaction.TariffTableVersion = sareqstd.tariff_table_version;
            GData.Transaction.TariffModTableVersion = sareqstd.tariff_mod_table_version;
            GData.Transaction.PaymentStat = -2;
            sarespd.transaction_uuid = GData.Transaction.UUID = Guid.NewGuid().ToString();
            sarespd.vehicle_class = GData.Transaction.Class = sareqstd.vehicle_class;
            sarespd.vehicle_uuid = GData.Transaction.VehicleUUID = sareqstd.vehicle_uuid;

            Dictionary<String, Object> Params = Helper.GetDic(sarespd);
            SendResponse(AtmAdapterError.err_no_error, "Ok", Params);
        }
        private StatusData GetStatusStruct()
        {
            StatusData sd = new StatusData();
            sd.dt = Helper.GetISOTime(DateTime.Now);
            // No error is reported only when ErrorCode is 0 and ErrorType is NoError together;
            // otherwise one entry is built. For example, LogicalWarning with ErrorCode 7 gives
            // error_array_code {7} and severity {2}. Any non-warning type, or a code of 7 with
            // NoError, gives severity 3.
            if ((GData.ErrorCode == 0)&&(GData.ErrorType == ErrorType.NoError))
            {
                sd.error_array_code = new int[0];
                sd.error_array_severity = new int[0];
                sd.error_array_shelf = new string[0];
                sd.error_array_text = new string[0];
            }
            else
            {
                sd.error_array_code = new int[1];
                sd.error_array_severity = new int[1];
                sd.error_array_shelf = new string[1];
                sd.error_array_text = new string[1];
                sd.error_array_code[0] = GData.ErrorCode;
                sd.error_array_severity[0] = (
                    (GData.ErrorType == ErrorType.DeviceWarning)
                    ||(GData.ErrorType == ErrorType.LogicalWarning)) ? 2 : 3;
                sd.error_array_shelf[0] = GData.shelf;
                sd.error_array_text[0] = GData.ErrorDescription;
            }
            sd.payment_ready = GData.PaymentReady;
            sd.state_code = (int)GData.ATMStateCode;
            // state_text is always the literal text "state_text", whatever the state code.
            sd.state_text = "state_text";
            sd.turn_uuid = GData.Turn.UUID;
            // A transaction counts only when it exists and has a non-empty vehicle id. It then
            // yields one payment entry pairing its UUID with its PaymentStat; otherwise both
            // payment arrays are empty.
            if ((GData.Transaction != null)&&(!string.IsNullOrEmpty(GData.Transaction.VehicleUUID)))
            {
                sd.vehicle_uuid = GData.Transaction?.VehicleUUID;
                sd.payment_status_array = new int[1];
                sd.payment_uuid_array = new string[1];
                sd.payment_uuid_array[0] = GData.Transaction?.UUID;
                int? paystat = GData.Transaction?.PaymentStat;
                sd.payment_status_array[0] = (!paystat.HasValue) ? -2 : paystat.Value;
            }
            else
            {
                sd.payment_status_array = new int[0];
                sd.payment_uuid_array = new string[0];
            }

            return sd;
        }
        private void SendGetStatusAnswer()
        {
            // Builds the same snapshot as ErrorStatusChanged and sends it as an Ok response to
            // GETSTATUS.
            StatusData sd = GetStatusStruct();
            Dictionary<String, Object> Params = Helper.GetDic(sd);
            SendResponse(AtmAdapterError.err_no_error, "Ok", Params);
        }
        private void SendGetDeviceInfoAnswer()
        {
            // Fixed device description: cash and card payments are supported, and the three
            // extended commands are reported as unsupported. Only dt changes between calls.
            Dictionary<String, Object> Params =
                    new Dictionary<String, Object>()
                {
                    {"dt",Helper.GetISOTime(DateTime.Now)},
                    {"device_manufacturer","SHTRIH"},
                    {"device_type","ATM"},
                    {"device_serial","1010"},
                    {"mop_cash_supported",1},
                    {"mop_bank_card_supported",1},
                    {"ext_cmd_display_custom_message_supported",0},
                    {"ext_cmd_cleanup_retractor_counter_required",0},
                    {"ext_cmd_print_x_report",0}
                };
            SendResponse(AtmAdapterError.err_no_error, "Ok", Params);
        }
        #endregion
        #region обработчик сообщений от клиента
        /// <summary>
        /// Handles one incoming message per tick under Locker. The Locker monitor is re-entrant, so
        /// event handlers raised here can send signals on this same thread. A handler running on
        /// another thread that sends a signal or a response will wait until this tick returns.
        /// </summary>
        private void PollTimer_Tick(object sender, EventArgs e)
        {
                lock (Locker)
                {
                    // Any result other than las_no_error means no message was taken, and the else
                    // branch re-arms the timer to poll again.
                    LasErrorCode err_code = las_msgin_get_next();
                    if (err_code == LasErrorCode.las_no_error)
                    {
                        LaMsgType mt = las_msgin_type();
                        Helper.Trace1(logger, "LCLayer Receive message: " + mt.ToString());
                        switch (mt)
                        {
                            case LaMsgType.la_msg_type_query:
                                IntPtr cmd_ptr = las_msgin_command();
                                // The command name is read as an ANSI string, unlike parameters,
                                // which are read as UTF-8.
                                string cmd = Marshal.PtrToStringAnsi(cmd_ptr);
                                // Fires for every query before dispatch and receives the command
                                // with its original casing.
                                OnLCCommand?.Invoke(this, cmd);
                                int utf8_size = 0;
                                int getParamErrCode = 0;

                                Helper.Trace1(logger, "LCLayer Command: " + cmd);
                                // Matching is case-insensitive through ToUpper. Each case either
                                // answers at once, which restarts polling, or raises an event and
                                // leaves both the answer and the restart to its handler.
                                switch (cmd.ToUpper())
                                {
                                    case "GETDEVICEINFO":
                                       SendGetDeviceInfoAnswer();
                                        Helper.Trace1(logger, "GETDEVICEINFO COMPLETE");  
                                        break;
                                    case "GETSTATUS":
                                        SendGetStatusAnswer();                                        
                                        break;
                                    case "STARTREINITIALIZATION":
                                        // The timestamp is parsed with the invariant culture and
                                        // converted to UTC. The handler runs before Ok is sent, so
                                        // it runs while the query is still unanswered.
                                        string reinitTimestamp = PtrToStringUtf8(las_msgin_get_param_utf8_string("current_timestamp", ref utf8_size, ref getParamErrCode));
                                        DateTime reinitTime;
                                        if (DateTime.TryParse(reinitTimestamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out reinitTime))
                                        {
                                            OnStartReinitialization?.Invoke(this, reinitTime);
                                            SendResponse(AtmAdapterError.err_no_error, "Ok", null);
                                        }
                                        else
                                            SendResponse(AtmAdapterError.err_unknown, "Invalid datetime.", null);
                                    
                                    break;
                                    case "GETLASTOPENINGTURNREPORT":
                                       // The subscriber must answer with
                                       // SendLastOpeningTurnReport. Until it does, polling does
                                       // not resume, so with no subscriber Err is sent here.
                                       if (OnGetLastOpeningTurnReport == null)
                                           SendResponse(AtmAdapterError.err_unknown, "Err", null);
                                       else
                                           OnGetLastOpeningTurnReport.Invoke(this, null);
                                       break;
                                    case "GETLASTCLOSINGTURNREPORT":
                                        // The subscriber must answer with
                                        // SendLastClosingTurnReport, which restarts polling; with
                                        // no subscriber Err is sent here.
                                        if (OnGetLastClosingTurnReport == null)
                                            SendResponse(AtmAdapterError.err_unknown, "Err", null);
                                        else
                                            OnGetLastClosingTurnReport.Invoke(this, null);
                                        break;
                                    // Both turn commands share the turn_uuid read and send no
                                    // response here. Polling resumes when the subscribed handler's
                                    // answer goes out through SendResponse.
                                    case "STARTOPENINGTURN":
                                    case "STARTCLOSINGTURN":
                                        string turnUuid = PtrToStringUtf8(las_msgin_get_param_utf8_string("turn_uuid", ref utf8_size, ref getParamErrCode));
                                        if (cmd.ToUpper() == "STARTOPENINGTURN")
                                        {
                                            OnStartOpeningTurn?.Invoke(this, turnUuid);
                                        }
                                        else
                                        {
                                            OnStartClosingTurn?.Invoke(this, turnUuid);
                                        }
                                        break;
                                    case "STARTWORK":
                                        // Only after_reinit moves to atm_on_turn_off; any other
                                        // state is kept as it is, and Ok is sent in every case.
                                        if (GData.ATMStateCode == AtmStateCode.after_reinit)
                                            GData.ATMStateCode = AtmStateCode.atm_on_turn_off;
                                        SendResponse(AtmAdapterError.err_no_error, "Ok", null);
                                        break;
                                    case "STOPWORK":
                                        // The reason is only logged; no state is changed before Ok
                                        // is sent.
                                        string reason = PtrToStringUtf8(las_msgin_get_param_utf8_string("reason", ref utf8_size, ref getParamErrCode));
                                        Helper.Trace1(logger, "LCLayer STOPWORK. Reason: " + reason);
                                        SendResponse(AtmAdapterError.err_no_error, "Ok", null);
                                        break;
                                    case "SETDATETIME":
                                        string newTimestamp = PtrToStringUtf8(las_msgin_get_param_utf8_string("current_timestamp", ref utf8_size, ref getParamErrCode));
                                        DateTime newTime;
                                        DateTime.TryParse(newTimestamp, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal, out newTime);
                                        SendResponse(AtmAdapterError.err_no_error, "Ok", null);
                                        break;
                                    case "GETLASTTRANSACTION":
                                        // With no subscriber, an Ok response without parameters is
                                        // sent; otherwise the handler must send the answer.
                                        if (OnGetLastTransaction == null)
                                            SendResponse(AtmAdapterError.err_no_error, "Ok", null);
                                        else
                                            OnGetLastTransaction.Invoke(this, null);
                                        break;
                                    case "STARTACTIVATION":
                                        // GetParams reads vehicle_uuid, vehicle_class, tariff and
                                        // the four tariff description and version strings by field
                                        // name. No response is sent here.
                                        StartActivationRequestData sard = new StartActivationRequestData();
                                        GetParams(sard);
                                        OnStartActivation?.Invoke(this, sard);
                                        break;
                                    case "STARTDEACTIVATION":
                                        string vehicleUuid = PtrToStringUtf8(las_msgin_get_param_utf8_string("vehicle_uuid", ref utf8_size, ref getParamErrCode));

                                        bool deactivationTaxiMode = false;
                                        // An empty id is refused before the '+' check, which also
                                        // keeps the last-character index from becoming -1.
                                        if(vehicleUuid.Length == 0)
                                        {
                                            SendResponse(AtmAdapterError.err_oper_not_supp, "пустой vehicle_uuid", null);
                                            break;
                                        }
                                        // A trailing '+' is stripped before the GUID check, so a
                                        // value with and without it passes the same id to the
                                        // handler. For example, a 37-character value ending in '+'
                                        // becomes the 36-character hyphenated GUID text, while a
                                        // lone '+' becomes empty and then fails the parse.
                                        if(vehicleUuid[vehicleUuid.Length-1] == '+')
                                        {
                                            deactivationTaxiMode = true;
                                            vehicleUuid = vehicleUuid.Substring(0, vehicleUuid.Length - 1);

                                        }
                                        Guid vehUUID;
                                        // The handler receives the stripped text, not the parsed
                                        // Guid; the parse serves only as a format check.
                                        if(!Guid.TryParse(vehicleUuid, out vehUUID))
                                        {
                                            SendResponse(AtmAdapterError.err_oper_not_supp, "неправильный vehicle_uuid", null);
                                            break;
                                        }
                                        OnStartDeactivation?.Invoke(this, vehicleUuid);
                                        break;
                                    case "STARTPOSTDEACTIVATION":
                                        // The vehicle id is passed to the handler without checks,
                                        // and Ok is sent after the handler returns.
                                        string postDeactivationVehicleUuid = PtrToStringUtf8(las_msgin_get_param_utf8_string("vehicle_uuid", ref utf8_size, ref getParamErrCode));

                                        OnStartPostDeactivation?.Invoke(this, postDeactivationVehicleUuid);
                                        SendResponse(AtmAdapterError.err_no_error, "Ok", null);
                                        break;
                                    // These extended commands are all answered with err_unkn_phase
                                    // and a fixed "not supported" text, with no parameters.
                                    case "STARTPRINTINGXREPORT":
                                        SendResponse(AtmAdapterError.err_unkn_phase, "Функция не поддерживается", null);
                                        break;
                                    case "SETCUSTOMERINFO":
                                        SendResponse(AtmAdapterError.err_unkn_phase, "Функция не поддерживается", null);
                                        break;
                                    case "RESETRETRACTIONCOUNTER":
                                    case "DISPLAYEXTERNALMESSAGE":
                                        SendResponse(AtmAdapterError.err_unkn_phase, "Функция не поддерживается", null);
                                        break;
                                    default:
                                        // Any command not listed above gets err_unkn_phase, so
                                        // polling still resumes for unknown queries.
                                        SendResponse(AtmAdapterError.err_unkn_phase, "Неизвестная команда", null);
                                        break;
                                }
                                break;
                            case LaMsgType.la_msg_type_status_connected:
                                las_msgin_version();
                                // The flag is set before OnConnect fires, so handlers already see
                                // Connected as true.
                                _Connected = true;
                                OnConnect?.Invoke(this, null);
                                las_msgin_clear();
                                PollTimer.Start();
                                break;
                            case LaMsgType.la_msg_type_status_disconnected:
                                // The flag is cleared before OnDisconnect fires, so handlers
                                // already see Connected as false.
                                _Connected = false;
                                OnDisconnect?.Invoke(this, null);
                                las_msgin_clear();
                                PollTimer.Start();
                                break;
                            default:
                                // Every other message kind only re-arms the timer.
                                PollTimer.Start();
                                break;
                        }
                    }
                    else
                    {
                        PollTimer.Start();
                    }
                }
        }
        #endregion
        /// <summary>
        /// метод для теста возврата массивов
        /// </summary>
        private void test()
        {
            // Builds a default closing report with money set to two values and adds its parameters
            // to the current outgoing message, without creating or sending a message itself.
            LastClosingTurnReportData ltrd = new LastClosingTurnReportData();
            ltrd.money = new Int64[] { 1, 2 };
            Dictionary<String, Object> Params = Helper.GetDic(ltrd);
            SetParams(Params);
        }
    }
}
