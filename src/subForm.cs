/*
 * Settings dialog that lists ten pairs of name and card ID, lets the user fill a row's ID from the
 * reader and saves all ten to application settings. It casts its Owner to mainForm, which supplies
 * the stored pairs, the card read, the two sounds and the CSV button handler.
 */
using System;
using System.Windows.Forms;
using NFC_test.Properties;

namespace NFC_test
{
    /// <summary>
    /// 設定画面 (カード登録)
    /// </summary>
    public class subForm : Form
    {
        private System.ComponentModel.IContainer components = null;
        private DataGridView dgv_list;
        private DataGridViewTextBoxColumn col_name;
        private DataGridViewTextBoxColumn col_id;
        private Button btn_read;
        private Button btn_save;
        private Button button7;

        public subForm()
        {
            InitializeComponent();
        }

        // フォーム初期化処理
        private void subForm_Load(object sender, EventArgs e)
        {
            String name = "";
            String id = "";
            // Rows are added in slot order 0 to 9, the same order btn_save writes back to
            // name1..name10 and id1..id10.
            for (int n = 0; n < 10; n++)
            {
                ((mainForm)this.Owner).getNameId(n, ref name, ref id);
                dgv_list.Rows.Add(name, id);
            }
        }

        // カード読取ボタン処理
        private void btn_read_Click(object sender, EventArgs e)
        {
            var owner = (mainForm)this.Owner;
            string id = owner.Get_ID();
            if (id == "")
            {
                owner.sndNg();
                MessageBox.Show("カードをリーダにかざしてください。", "エラー", MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }
            owner.sndOk();
            // The ID column is read-only in the grid, so this is the only way an ID gets in. It
            // goes to whichever row is currently selected.
            dgv_list.CurrentRow.Cells[1].Value = id;
        }

        // 保存ボタン処理
        private void btn_save_Click(object sender, EventArgs e)
        {
            // This commits a cell still being edited; otherwise a name typed just before clicking
            // Save would be lost.
            dgv_list.EndEdit();
            for (int n = 0; n < 10; n++)
            {
                Settings.Default["name" + (n + 1)] = Convert.ToString(dgv_list.Rows[n].Cells[0].Value);
                // Convert.ToString turns an empty cell's null value into an empty string.
                Settings.Default["id" + (n + 1)] = Convert.ToString(dgv_list.Rows[n].Cells[1].Value);
            }
            Settings.Default.Save();
            this.Close();
        }

        private void button7_Click(object sender, EventArgs e)
        {
            ((mainForm)this.Owner).button7_Click(sender, e);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows フォーム デザイナで生成されたコード

        private void InitializeComponent()
        {
            this.dgv_list = new System.Windows.Forms.DataGridView();
            this.col_name = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.col_id = new System.Windows.Forms.DataGridViewTextBoxColumn();
            this.btn_read = new System.Windows.Forms.Button();
            this.btn_save = new System.Windows.Forms.Button();
            this.button7 = new System.Windows.Forms.Button();
            ((System.ComponentModel.ISupportInitialize)(this.dgv_list)).BeginInit();
            this.SuspendLayout();
            // 
            // dgv_list
            // 
            this.dgv_list.AllowUserToAddRows = false;
            this.dgv_list.AllowUserToDeleteRows = false;
            this.dgv_list.Columns.AddRange(new System.Windows.Forms.DataGridViewColumn[] {
            this.col_name,
            this.col_id});
            this.dgv_list.Location = new System.Drawing.Point(12, 12);
            this.dgv_list.MultiSelect = false;
            this.dgv_list.Name = "dgv_list";
            this.dgv_list.Size = new System.Drawing.Size(436, 300);
            this.dgv_list.TabIndex = 0;
            // 
            // col_name
            // 
            this.col_name.HeaderText = "名前";
            this.col_name.Name = "col_name";
            this.col_name.Width = 160;
            // 
            // col_id
            // 
            this.col_id.HeaderText = "カードID";
            this.col_id.Name = "col_id";
            this.col_id.ReadOnly = true;
            this.col_id.Width = 200;
            // 
            // btn_read
            // 
            this.btn_read.Location = new System.Drawing.Point(12, 324);
            this.btn_read.Name = "btn_read";
            this.btn_read.Size = new System.Drawing.Size(120, 36);
            this.btn_read.TabIndex = 1;
            this.btn_read.Text = "カード読取";
            this.btn_read.UseVisualStyleBackColor = true;
            this.btn_read.Click += new System.EventHandler(this.btn_read_Click);
            // 
            // button7
            // 
            this.button7.Location = new System.Drawing.Point(170, 324);
            this.button7.Name = "button7";
            this.button7.Size = new System.Drawing.Size(120, 36);
            this.button7.TabIndex = 2;
            this.button7.Text = "CSV出力";
            this.button7.UseVisualStyleBackColor = true;
            this.button7.Click += new System.EventHandler(this.button7_Click);
            // 
            // btn_save
            // 
            this.btn_save.Location = new System.Drawing.Point(328, 324);
            this.btn_save.Name = "btn_save";
            this.btn_save.Size = new System.Drawing.Size(120, 36);
            this.btn_save.TabIndex = 3;
            this.btn_save.Text = "保存";
            this.btn_save.UseVisualStyleBackColor = true;
            this.btn_save.Click += new System.EventHandler(this.btn_save_Click);
            // 
            // subForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(460, 372);
            this.Controls.Add(this.button7);
            this.Controls.Add(this.btn_save);
            this.Controls.Add(this.btn_read);
            this.Controls.Add(this.dgv_list);
            this.Font = new System.Drawing.Font("メイリオ", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(128)));
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedDialog;
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "subForm";
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterParent;
            this.Text = "設定";
            this.Load += new System.EventHandler(this.subForm_Load);
            ((System.ComponentModel.ISupportInitialize)(this.dgv_list)).EndInit();
            this.ResumeLayout(false);

        }
        #endregion
    }
}
