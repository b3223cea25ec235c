/*
 * Entity Framework Core context exposing ten tables as DbSet properties; provider and connection
 * arrive through the options given to the constructor. No model setup is overridden, so EF Core
 * conventions apply: each table takes its DbSet property's name, and a property named ID becomes
 * the key.
 */
using Microsoft.EntityFrameworkCore;

namespace Quanovan.Models
{
    public class ChatbotContext : DbContext
    {
        public ChatbotContext(DbContextOptions<ChatbotContext> options) : base(options)
        {
        }

        public DbSet<T_Users> T_Users { get; set; }
        public DbSet<T_Chats> T_Chats { get; set; }
        public DbSet<T_Chats_Access> T_Chats_Access { get; set; }
        public DbSet<T_Flow_Access> T_Flow_Access { get; set; }
        public DbSet<T_Flows> T_Flows { get; set; }
        public DbSet<T_History> T_History { get; set; }
        public DbSet<T_Media> T_Media { get; set; }
        public DbSet<T_Parameters> T_Parameters { get; set; }
        public DbSet<T_Users_Chats> T_Users_Chats { get; set; }
        public DbSet<T_Variables> T_Variables { get; set; }
    }
}
