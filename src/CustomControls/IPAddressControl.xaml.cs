/*
 * Edits an IPv4 address as four text boxes, one per dotted field. The setter splits the address
 * bytes into the boxes, and the getter parses them back.
 */
using System;

using System.Windows;
using System.Windows.Controls;

using System.Net;

namespace CustomControls
{
    /// <summary>
    /// Interaction logic for IPAddressControl.xaml
    /// </summary>
    public partial class IPAddressControl : UserControl
    {
        public IPAddressControl()
        {
            InitializeComponent();
        }

        public bool IsReadonly
        {
            // The getter reads only the first box; the setter keeps all four in step.
            get
            {
                return this.textBox1.IsReadOnly;
            }
            set
            {
                this.textBox1.IsReadOnly = value;
                this.textBox2.IsReadOnly = value;
                this.textBox3.IsReadOnly = value;
                this.textBox4.IsReadOnly = value;
            }
        }

        public IPAddress IPAddress
        {
            get
            {
                // byte.Parse throws FormatException on empty or non-numeric text, and
                // OverflowException on a field above 255.
                byte[] ipAddressData = new byte[]{byte.Parse(this.textBox1.Text), byte.Parse(this.textBox2.Text), byte.Parse(this.textBox3.Text), byte.Parse(this.textBox4.Text)};
                return new IPAddress(ipAddressData);
            }
            set
            {
                this.SetIPAddress(value);
            }

        }

        private void SetIPAddress(IPAddress address)
        {
            try
            {
                byte[] fields = address.GetAddressBytes();
                this.textBox1.Text = fields[0].ToString();
                this.textBox2.Text = fields[1].ToString();
                this.textBox3.Text = fields[2].ToString();
                this.textBox4.Text = fields[3].ToString();
            }
            catch (Exception)
            {
                this.textBox1.Text = "127";
                this.textBox2.Text = "0";
                this.textBox3.Text = "0";
                this.textBox4.Text = "1";
            }
        }
    }
}
