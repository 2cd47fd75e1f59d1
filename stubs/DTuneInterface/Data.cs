// Stand-in for the host application's SDK (DTuneInterface): data items that notify on change.
// Written from the product's calls; the host itself is not part of this project.
using System;
using System.Collections;
using System.ComponentModel;

namespace DTuneInterface
{
    /// <summary>
    /// A value that tells of its changes.
    /// </summary>
    public interface IPdiData : INotifyPropertyChanged
    {
        object Value { get; set; }
    }

    /// <summary>
    /// A data item that a plug-in publishes: its value, whether it has one, and the re-reading of
    /// its source.
    /// </summary>
    public interface IDataService : IPdiData
    {
        bool IsValid { get; }
        /// <summary>Choices of the value, or null.</summary>
        object Values { get; set; }
        /// <summary>Number of choices.</summary>
        int Count { get; }
        /// <summary>Re-reads the source; false when it could not.</summary>
        bool Update();
        void BeginUpdate();
        /// <summary>Update off the caller's thread, then callback with a CallBackResult.</summary>
        void BeginUpdate(Action<object> callback, object arg);
    }

    /// <summary>
    /// What an asynchronous call hands its callback: the caller's argument and the call's result.
    /// </summary>
    public class CallBackResult
    {
        public object arg;
        public object result;

        public CallBackResult(object arg, object result)
        {
            this.arg = arg;
            this.result = result;
        }
    }

    /// <summary>
    /// A data item that holds its own value; a new value raises PropertyChanged("Value").
    /// </summary>
    public class pdiDataServiceBase : IDataService
    {
        private object m_value;
        private object m_values;

        public event PropertyChangedEventHandler PropertyChanged;

        public pdiDataServiceBase(object value)
        {
            m_value = value;
        }

        public virtual object Value
        {
            get { return m_value; }
            set
            {
                if (!Equals(m_value, value))
                {
                    m_value = value;
                    OnPropertyChanged("Value");
                }
            }
        }

        public virtual bool IsValid
        {
            get { return m_value != null; }
        }

        public virtual object Values
        {
            get { return m_values; }
            set
            {
                m_values = value;
                OnPropertyChanged("Values");
            }
        }

        public virtual int Count
        {
            get
            {
                ICollection values = Values as ICollection;
                return values == null ? 0 : values.Count;
            }
        }

        /// <summary>
        /// An item with no source of its own cannot re-read; one with a source overrides this.
        /// </summary>
        public virtual bool Update()
        {
            return false;
        }

        public void BeginUpdate()
        {
            BeginUpdate(null, null);
        }

        public virtual void BeginUpdate(Action<object> callback, object arg)
        {
            Execute.OnBackground(() =>
            {
                Update();
                if (callback != null)
                {
                    callback(new CallBackResult(arg, Value));
                }
            });
        }

        protected void OnPropertyChanged(string name)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, new PropertyChangedEventArgs(name));
            }
        }
    }

    public class pdiBoolBase : pdiDataServiceBase
    {
        public pdiBoolBase(bool value)
            : base(value)
        {
        }

        public new bool Value
        {
            get { return Convert.ToBoolean(base.Value); }
            set { base.Value = value; }
        }
    }

    public class pdiIntBase : pdiDataServiceBase
    {
        public pdiIntBase(int value)
            : base(value)
        {
        }

        public new int Value
        {
            get { return Convert.ToInt32(base.Value); }
            set { base.Value = value; }
        }

    }
}

namespace DTuneInterface.DataService
{
    public class pdiDoubleBase : pdiDataServiceBase
    {
        public pdiDoubleBase(double value)
            : base(value)
        {
        }

        public new double Value
        {
            get { return Convert.ToDouble(base.Value); }
            set { base.Value = value; }
        }
    }

    /// <summary>
    /// An enum value with its list of choices.
    /// </summary>
    public class pdiEnumBase<T> : pdiDataServiceBase where T : struct
    {
        public pdiEnumBase(T value)
            : base(value)
        {
        }

        public new T Value
        {
            get { return (T)base.Value; }
            set { base.Value = value; }
        }
    }

    /// <summary>
    /// Stands for another data item, which can be swapped: value, validity, updates and change
    /// notices go to and come from DataService, the value read through Converter when one is set.
    /// </summary>
    public class pdiDataWrapper : IDataService
    {
        private IDataService m_dataService;

        public event PropertyChangedEventHandler PropertyChanged;

        public Func<object, object> Converter { get; set; }

        public IDataService DataService
        {
            get { return m_dataService; }
            set
            {
                if (m_dataService != null)
                {
                    m_dataService.PropertyChanged -= DataService_PropertyChanged;
                }
                m_dataService = value;
                if (m_dataService != null)
                {
                    m_dataService.PropertyChanged += DataService_PropertyChanged;
                }
            }
        }

        public virtual object Value
        {
            get
            {
                if (m_dataService == null)
                {
                    return null;
                }
                object value = m_dataService.Value;
                return Converter == null ? value : Converter(value);
            }
            set
            {
                if (m_dataService != null)
                {
                    m_dataService.Value = value;
                }
            }
        }

        public bool IsValid
        {
            get { return m_dataService != null && m_dataService.IsValid; }
        }

        public virtual object Values
        {
            get { return m_dataService == null ? null : m_dataService.Values; }
            set
            {
                if (m_dataService != null)
                {
                    m_dataService.Values = value;
                }
            }
        }

        public int Count
        {
            get { return m_dataService == null ? 0 : m_dataService.Count; }
        }

        /// <summary>
        /// Upper bound of the value, as the wrapped item gives it.
        /// </summary>
        public virtual object Max
        {
            get
            {
                pdiDataWrapper inner = m_dataService as pdiDataWrapper;
                return inner == null ? null : inner.Max;
            }
        }

        public bool Update()
        {
            return m_dataService != null && m_dataService.Update();
        }

        public void BeginUpdate()
        {
            if (m_dataService != null)
            {
                m_dataService.BeginUpdate();
            }
        }

        public void BeginUpdate(Action<object> callback, object arg)
        {
            if (m_dataService != null)
            {
                m_dataService.BeginUpdate(callback, arg);
            }
        }

        private void DataService_PropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            PropertyChangedEventHandler handler = PropertyChanged;
            if (handler != null)
            {
                handler(this, e);
            }
        }
    }

    /// <summary>
    /// A wrapper whose value is a double between Min and Max, stepped by Interval.
    /// </summary>
    public class pdiPercentage : pdiDataWrapper
    {
        public pdiPercentage()
        {
            Interval = 1;
        }

        public object Min
        {
            get { return 0.0; }
        }

        public override object Max
        {
            get { return 100.0; }
        }

        public double Interval { get; set; }

        public override object Value
        {
            get
            {
                object value = base.Value;
                return value == null ? null : (object)Convert.ToDouble(value);
            }
            set { base.Value = value; }
        }
    }
}
