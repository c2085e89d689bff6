-- A sample seed for the metodos table: each ClaveProceso that callers log needs its row.
INSERT INTO metodos (idProducto, nombreMetodo, claveMetodo) VALUES ('PRODUCTO1', 'Consulta Pedidos', 'CONSULTA_PEDIDOS');
INSERT INTO metodos (idProducto, nombreMetodo, claveMetodo) VALUES ('PRODUCTO1', 'Envio Facturas', 'ENVIO_FACTURAS');
