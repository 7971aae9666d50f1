/*
 * Gives two buttons that register or unregister the shell extension. Each loads the running
 * executable as an assembly, finds the AdMenuM2.AdMenu type in it and calls its static
 * UpdateRegister through reflection, then reports the bool result in a message box.
 */
using System;
using System.Windows.Forms;
using System.Reflection;

namespace AdMenuM2Reg
{
	public class Form1 : Form
	{
		public Form1()
		{
			InitializeComponent();
		}

		private void buttonReg_Click(object sender, EventArgs e)
		{
			bool b_result = false;
			try
			{
				// If the executable does not contain AdMenuM2.AdMenu, GetType returns null, the
				// call throws, and the failure message is shown.
				Assembly aAdMenuM2 = Assembly.LoadFrom(Application.ExecutablePath);
				Type tAdMenu = aAdMenuM2.GetType("AdMenuM2.AdMenu");
				// Passing false asks UpdateRegister to register; the boxed bool result is
				// converted back.
				b_result = System.Convert.ToBoolean(tAdMenu.InvokeMember("UpdateRegister", BindingFlags.InvokeMethod, null, null, new object[1]{false}));
			}
			catch
			{
			}

			if (b_result)
				MessageBox.Show("エクスプローラへの登録に成功しました。", "AdMenuM2");
			else
				MessageBox.Show("エクスプローラへの登録に失敗しました。", "AdMenuM2");
		}

		private void buttonUnreg_Click(object sender, EventArgs e)
		{
			bool b_result = false;
			try
			{
				Assembly aAdMenuM2 = Assembly.LoadFrom(Application.ExecutablePath);
				Type tAdMenu = aAdMenuM2.GetType("AdMenuM2.AdMenu");
				// Passing true asks UpdateRegister to unregister.
				b_result = System.Convert.ToBoolean(tAdMenu.InvokeMember("UpdateRegister", BindingFlags.InvokeMethod, null, null, new object[1]{true}));
			}
			catch
			{
			}

			if (b_result)
				MessageBox.Show("エクスプローラから登録の解除に成功しました。\r\n実際に削除するには、いったんWindowを再起動またはログオフしてください。", "AdMenuM2");
			else
				MessageBox.Show("エクスプローラから登録の解除に失敗しました。", "AdMenuM2");
		}

		protected override void Dispose( bool disposing )
		{
			if (disposing)
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose(disposing);
		}

		private System.ComponentModel.IContainer components;
		private System.Windows.Forms.Button buttonReg;
		private System.Windows.Forms.Button buttonUnreg;
		#region Windows フォーム デザイナで生成されたコード
		/// <summary>
		/// デザイナのサポートに必要なメソッドです。
		/// このメソッドの内容をコード エディタで変更しないでください。
		/// </summary>
		private void InitializeComponent()
		{
			this.buttonReg = new System.Windows.Forms.Button();
			this.buttonUnreg = new System.Windows.Forms.Button();
			this.SuspendLayout();
			// 
			// buttonReg
			// 
			this.buttonReg.Location = new System.Drawing.Point(3, 3);
			this.buttonReg.Name = "buttonReg";
			this.buttonReg.Size = new System.Drawing.Size(120, 23);
			this.buttonReg.TabIndex = 0;
			this.buttonReg.Text = "インストール";
			this.buttonReg.UseVisualStyleBackColor = true;
			this.buttonReg.Click += new System.EventHandler(this.buttonReg_Click);
			// 
			// buttonUnreg
			// 
			this.buttonUnreg.Location = new System.Drawing.Point(3, 32);
			this.buttonUnreg.Name = "buttonUnreg";
			this.buttonUnreg.Size = new System.Drawing.Size(120, 23);
			this.buttonUnreg.TabIndex = 1;
			this.buttonUnreg.Text = "アンインストール";
			this.buttonUnreg.UseVisualStyleBackColor = true;
			this.buttonUnreg.Click += new System.EventHandler(this.buttonUnreg_Click);
			// 
			// Form1
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.ClientSize = new System.Drawing.Size(128, 60);
			this.Controls.Add(this.buttonUnreg);
			this.Controls.Add(this.buttonReg);
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedToolWindow;
			this.Name = "Form1";
			this.Text = "AdMenuM2";
			this.ResumeLayout(false);
		}
		#endregion
	}
}
