/*
 * Hosts a sample object whose public members marked ObjectInterface can be called, read, written
 * and subscribed to remotely: a greeting method, a get/set pair for an array of TestObject, a call
 * that only logs, four variables and one event. The constructor creates two background threads and
 * Initialize starts them. One thread adds one to HelloVariable every second, and that setter tells
 * variable subscribers about the change. The other raises HelloEvent every ten seconds, both to
 * local handlers and to remote subscribers. Both loops stop once the base class's signalClose flag
 * is true, and every variable setter locks the instance and notifies only when the value actually
 * changes.
 */
using System;
using System.Threading;
using XPlatformShared;
using XPlatformShared.Protocols;

namespace HelloObject
{
    public class HelloObjectImplementation : XPlatformServer.ObjectImplementationBase
    {
        #region Members

        /// <summary>
        /// Runs EventThread. It is created in the constructor but only started by Initialize.
        /// </summary>
        private Thread eventThread;

        /// <summary>
        /// Runs PropertyThread, which writes HelloVariable through its setter so that each change
        /// reaches subscribers.
        /// </summary>
        private Thread propertyThread;

        /// <summary>
        /// Backing field for HelloVariable. EventThread reads it without taking the lock that the
        /// setter holds.
        /// </summary>
        private byte helloVariable;

        public const string OBJECT_ID = "E8B7EB492013486DA1BD0100F66B8209";

        private const string OBJECT_NAME = "Hello Object";

        private const string OBJECT_DESC = "A DotNetCloudServer Object that provides a sample method, variable and event which developers can remotely invoke, set, get, and subscribe. The complete sample can be found in the DotNetCloudServer SDK's Samples\\Objects\\HelloObject directory.  By default this is C:\\Northbeam\\DotNetCloudServer SDK\\Samples\\Objects\\HelloObject.";

        #endregion

        #region Constructors

        /// <summary>
        /// The threads are only built here, not started, so that they cannot log before
        /// base.Initialize has given the object its logger.
        /// </summary>
        public HelloObjectImplementation() : base(OBJECT_ID, OBJECT_NAME, OBJECT_DESC)
        {
            this.propertyThread = new Thread(new ThreadStart(this.PropertyThread));
            this.eventThread = new Thread(new ThreadStart(this.EventThread));
        }

        #endregion

        #region Methods

        public override void Initialize(XPlatformShared.Logger logger)
        {
            // Ensure we call the base Initialize so our object is setup to log data.  
            base.Initialize(logger);

            // Check if our threads are alive and if not then start them
            if (!this.eventThread.IsAlive)
            {
                // The IsAlive check stops a second Initialize from calling Start on a thread that
                // is already running, which would throw ThreadStateException.
                this.eventThread.Start();
            }

            if (!this.propertyThread.IsAlive)
            {
                this.propertyThread.Start();
            }
        }

        /// <summary>
        /// The sender must be a Roap.Sender, or the cast throws InvalidCastException. For example,
        /// user id "user1", value "x" and index 3 give "Hello World!!!  CallerId=user1  Value=x
        /// Index=3".
        /// </summary>
        [ObjectInterface]
        public string HelloMethod(object sender, string value, int index)
        {
            // Create a response to the caller
            return string.Format("Hello World!!!  CallerId={0}  Value={1}  Index={2}", ((XPlatformShared.Protocols.Roap.Sender)sender).Session.AuthenticationProtocol.UserId, value, index);
        }

        [ObjectInterface]
        public TestObject[] GetTestObjects(object sender)
        {
            return this.testObjects;
        }

        /// <summary>
        /// Replaces the whole stored array without taking the lock, then writes one verbose line
        /// for each element using its ToString.
        /// </summary>
        [ObjectInterface]
        public void SetTestObjects(object sender, TestObject[] testObjects)
        {
            this.testObjects = testObjects;
            this.Log(Level.Verbose, $"SetTestObjects called");
            foreach (var testObject in testObjects)
            {
                this.Log(Level.Verbose, $"    {testObject.ToString()}");
            }
        }

        [ObjectInterface]
        public void VoidTest(object sender)
        {
            this.Log(Level.Verbose, $"VoidTest called");
        }

        /// <summary>
        /// The lock makes the compare, store and notify steps run as one unit against other
        /// setters, including PropertyThread. Writing the current value again notifies no one.
        /// </summary>
        [ObjectInterface]
        public byte HelloVariable
        {
            get
            {
                return this.helloVariable;
            }
            set
            {
                lock (this)
                {
                    if (this.helloVariable != value)
                    {
                        this.helloVariable = value;

                        // Let caller's know about the variable change
                        this.FireVariableSubscriptions("HelloVariable", value);
                    }
                }
            }
        }

        private decimal helloDecimalVariable;

        [ObjectInterface]
        public decimal HelloDecimalVariable
        {
            get
            {
                return this.helloDecimalVariable;
            }
            set
            {
                lock (this)
                {
                    if (this.helloDecimalVariable != value)
                    {
                        this.helloDecimalVariable = value;

                        // Let caller's know about the variable change
                        this.FireVariableSubscriptions("HelloDecimalVariable", value);
                    }
                }
            }
        }

        /// <summary>
        /// Starts with three entries (ids 1 to 3). GetTestObjects returns them until SetTestObjects
        /// replaces the array.
        /// </summary>
        private TestObject[] testObjects = new TestObject[] { new TestObject { Id = 1, Text = "Red" }, new TestObject { Id = 2, Text = "Blue" }, new TestObject { Id = 3, Text = "Black" } };

        /// <summary>
        /// Holds the time at which the object was constructed until a caller sets a new value.
        /// </summary>
        private DateTime helloDateTimeVariable = DateTime.Now;

        [ObjectInterface]
        public DateTime HelloDateTimeVariable
        {
            get
            {
                return this.helloDateTimeVariable;
            }
            set
            {
                lock (this)
                {
                    if (this.helloDateTimeVariable != value)
                    {
                        this.helloDateTimeVariable = value;

                        // Let caller's know about the variable change
                        this.FireVariableSubscriptions("HelloDateTimeVariable", value);
                    }
                }
            }
        }

        private int[] intArray = new int[] { 1, 2, 3 };

        [ObjectInterface]
        public int[] IntArray
        {
            get
            {
                return this.intArray;
            }
            set
            {
                // Interpolating an int[] prints its type name, System.Int32[], rather than its
                // elements.
                this.Log(Level.Verbose, $"IntArray set.  Value = {value}");
                lock (this)
                {
                    // The arrays are compared by reference, so assigning a new array with the same
                    // contents still fires the subscriptions.
                    if (this.intArray != value)
                    {
                        this.intArray = value;
                        this.FireVariableSubscriptions("IntArray", value);
                    }
                }
            }
        }

        #endregion

        #region Events

        /// <summary>
        /// The parameter order matches the object array that EventThread passes to
        /// FireEventSubscriptions: message, variable value, index.
        /// </summary>
        public delegate void HelloEventDelegate(string value, byte helloVariable, int index);

        [ObjectInterface]
        public event HelloEventDelegate HelloEvent;

        #endregion

        #region Threads

        /// <summary>
        /// The first event is raised as soon as the thread starts, and each later one about ten
        /// seconds after the previous. The index counts raises from 0, so the third event carries
        /// 2. Any exception, including one thrown by a handler, is logged and ends the loop for
        /// good.
        /// </summary>
        private void EventThread()
        {
            try
            {
                int index = 0;

                while (!this.signalClose)
                {
                    string message = "Hello World!!!";

                    // Raise a local event
                    if (this.HelloEvent != null)
                    {
                        this.HelloEvent(message, this.helloVariable, index);
                    }

                    // Raise a remote event
                    this.FireEventSubscriptions("HelloEvent", new object[] { message, this.helloVariable, index });

                    // The counter is incremented after both the local and the remote raise, so the
                    // two receive the same index.
                    index++;

                    // Sleep for ten seconds
                    Thread.Sleep(10000);
                }
            }
            catch (Exception err)
            {
                this.Log(Level.Exception, err.Message);
            }
        }

        /// <summary>
        /// The ++ on the property reads the getter and then calls the setter with the value plus
        /// one. Byte arithmetic is unchecked by default, so 255 wraps to 0. Each step differs from
        /// the last, which means subscribers hear about a change once a second.
        /// </summary>
        private void PropertyThread()
        {
            try
            {
                while (!this.signalClose)
                {
                    // Increment the variable by 1
                    ++this.HelloVariable;

                    // Sleep for a second
                    Thread.Sleep(1000);
                }
            }
            catch (Exception err)
            {
                this.Log(Level.Exception, err.Message);
            }
        }

        #endregion
    }
}
