-- Datos iniciales de una base nueva: parametros del correo (el SMTP de stubs/ en esta maquina),
-- la liga que se envia en los accesos y la cuenta del administrador. Cambiarlos para uso real.
INSERT INTO T_Parameters (Name, Value) VALUES
    ('SMTPSERVER', 'localhost'),
    ('SMTPPORT', '2525'),
    ('SMTPUSERNAME', 'quanovan'),
    ('SMTPPASSWORD', 'quanovan'),
    ('SMTPSENDER', 'quanovan@localhost'),
    ('BOOTIURL', 'http://127.0.0.1:5080');

INSERT INTO T_Chats (ID, Username, Title, Description, Welcome, Status) VALUES
    (1, 'quanovan', 'Quanovan', 'Meta chat bot para administrar chat bots', 'Bienvenido a Quanovan', 1);

INSERT INTO T_Users (ID, Username, Password, Display_Name) VALUES
    (1, 'admin@localhost', 'admin', 'Administrador');

INSERT INTO T_Chats_Access (User_ID, Chat_ID) VALUES (1, 1);
